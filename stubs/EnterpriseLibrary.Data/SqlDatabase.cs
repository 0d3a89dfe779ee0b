// Stand-in for Enterprise Library's Data block: the one class that FENLEVIA.Base.DataAccess
// derives from, with the members that it calls. The real package is not served by the NuGet registry.
namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    public class SqlDatabase
    {
        private readonly string _connectionString;

        public SqlDatabase(string connectionString)
        {
            _connectionString = connectionString;
        }

        public string ConnectionString
        {
            get { return _connectionString; }
        }
    }
}
