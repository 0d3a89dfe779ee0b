using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace FENLEVIA.DataAccess.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServerStandIn) on a free port over a copy of sample.sql,
    /// points ConnectionStrings.ConnectionString at its database "sample", and stops it at the end
    /// </summary>
    public class StandInFixture : IDisposable
    {
        #region Member Variables

        private readonly Process _server;
        private readonly string _dataDir;
        private readonly string _masterConnectionString;

        #endregion

        #region Constructors

        public StandInFixture()
        {
            // the tests run from tests/<project>/bin/<Configuration>/net48: the stand-in is built beside them
            DirectoryInfo output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string configuration = output.Parent.Name;
            DirectoryInfo root = output;
            // Walks up from the output folder; the first folder holding stubs/SqlServerStandIn is
            // taken as the repository root.
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "SqlServerStandIn")))
            {
                root = root.Parent;
            }
            string dll = Path.Combine(root.FullName, "stubs", "SqlServerStandIn", "bin", configuration, "net10.0", "SqlServerStandIn.dll");

            _dataDir = Path.Combine(Path.GetTempPath(), "sqlscout-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dataDir);
            File.Copy(Path.Combine(output.FullName, "sample.sql"), Path.Combine(_dataDir, "sample.sql"));

            ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet");
            start.Arguments = "\"" + dll + "\" --data \"" + _dataDir + "\" --port 0";
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            _server = Process.Start(start);

            string line = _server.StandardOutput.ReadLine();
            Match port = Regex.Match(line ?? string.Empty, @",(\d+)$");
            if (!port.Success)
            {
                throw new InvalidOperationException("The SQL Server stand-in did not start (" + dll + "): " + line);
            }

            string server = "127.0.0.1," + port.Groups[1].Value;
            _masterConnectionString = string.Format("Data Source={0};User ID=scout;Password=scout", server);
            // Every test class reads this static string, which is why each one takes the fixture.
            ConnectionStrings.ConnectionString = string.Format("Data Source={0};Initial Catalog=sample;User ID=scout;Password=scout", server);
            ConnectionStrings.IsConnected = true;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The server with no database chosen yet, as the connection screen tests it
        /// </summary>
        public string MasterConnectionString
        {
            get { return _masterConnectionString; }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The object id of a table or view of the sample database, by name
        /// </summary>
        public static int ObjectId(string name)
        {
            // Tries tables first and then views. If neither has the name, Rows[0] throws.
            DataFactory factory = new DataFactory(ConnectionStrings.ConnectionString);
            System.Data.DataTable table = factory.RetrieveTable(name);
            if (table.Rows.Count == 0)
            {
                table = factory.RetrieveView(name);
            }
            return (int)table.Rows[0]["id"];
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Kill on a process that has already exited throws, hence the check.
            if (!_server.HasExited)
            {
                _server.Kill();
            }
            _server.WaitForExit();
            Directory.Delete(_dataDir, true);
        }

        #endregion
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
