/*
 * Keeps a connection string and a connected flag in mutable static fields.
 */
namespace FENLEVIA.DataAccess
{
    public class ConnectionStrings
    {
        public static string ConnectionString = "";
        public static bool IsConnected = false;
    }
}
