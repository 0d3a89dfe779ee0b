// Stand-in for SQL Server: a plain TDS server for the .NET SqlClient on 127.0.0.1 that hands the SQL
// to SQLite. Start: dotnet run --project stubs/SqlServerStandIn -- --data DIR --port N (N = 0 picks a free port).
// Each NAME.db in DIR is the database NAME; each NAME.sql without a NAME.db is first run into a new NAME.db.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dataDir = ".";
            int port = 1433;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data") dataDir = args[i + 1];
                else if (args[i] == "--port") port = int.Parse(args[i + 1]);
            }
            dataDir = Path.GetFullPath(dataDir);

            foreach (string script in Directory.GetFiles(dataDir, "*.sql"))
            {
                string dbFile = Path.ChangeExtension(script, ".db");
                if (File.Exists(dbFile)) continue;
                try
                {
                    using (var connection = new SqliteConnection("Data Source=" + dbFile + ";Pooling=False"))
                    {
                        connection.Open();
                        var command = connection.CreateCommand();
                        command.CommandText = File.ReadAllText(script);
                        command.ExecuteNonQuery();
                    }
                }
                catch
                {
                    File.Delete(dbFile);
                    throw;
                }
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                var session = new TdsSession(client, dataDir);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }
}
