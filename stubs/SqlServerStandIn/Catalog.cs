// Stand-in for SQL Server: the T-SQL that Sql Scout sends, made into SQLite (SELECT TOP n, dbo.,
// DatabasePropertyEx), and the sys catalog views that it reads, computed from SQLite's own metadata
// (sqlite_master and the table_info, foreign_key_list, index_list and index_info pragmas) each time they are read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Catalog
    {
        #region Member Variables

        private static readonly Regex _top = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s+(.*?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex _dbo = new Regex(@"(\[dbo\]|\bdbo\b)(?=\s*\.)", RegexOptions.IgnoreCase);
        private static readonly Regex _sys = new Regex(@"(\[sys\]|\bsys\b)\s*\.", RegexOptions.IgnoreCase);

        /// <summary>
        /// Each sys table holds only the few columns listed here, far fewer than the SQL Server
        /// views of the same names, so a query for any other column fails.
        /// </summary>
        private const string Tables =
            "CREATE TABLE sys.sysdatabases (name nvarchar(128), dbid int);" +
            "CREATE TABLE sys.schemas (name nvarchar(128), schema_id int, principal_id int);" +
            "CREATE TABLE sys.sysobjects (name nvarchar(128), id int, xtype nchar(2), uid int, sysstat int);" +
            "CREATE TABLE sys.syscolumns (name nvarchar(128), id int, colid int);" +
            "CREATE TABLE sys.identity_columns (object_id int, name nvarchar(128), column_id int);" +
            "CREATE TABLE sys.indexes (object_id int, name nvarchar(128), index_id int, is_unique bit, is_primary_key bit, is_unique_constraint bit);" +
            "CREATE TABLE sys.sysindexkeys (id int, indid int, colid int, keyno int);" +
            "CREATE TABLE sys.sysforeignkeys (constid int, fkeyid int, rkeyid int, fkey int, rkey int, keyno int);";

        #endregion

        #region Translation

        /// <summary>
        /// SELECT TOP n ... becomes SELECT ... LIMIT n; the dbo schema is SQLite's main database
        /// </summary>
        public static string Translate(string tsql)
        {
            string sql = _dbo.Replace(tsql, "main");
            Match top = _top.Match(sql);
            // Only a leading TOP with a bare number is rewritten; TOP (n), TOP ... PERCENT or a
            // TOP inside a subquery passes through unchanged, though SQL Server accepts them.
            return top.Success ? "SELECT " + top.Groups[2].Value + " LIMIT " + top.Groups[1].Value : sql;
        }

        public static bool ReadsSys(string sql)
        {
            return _sys.IsMatch(sql);
        }

        #endregion

        #region Sys Views

        /// <summary>
        /// Attaches the (in-memory) sys schema to a new connection, with DatabasePropertyEx
        /// </summary>
        public static void Prepare(SqliteConnection connection, string dataDir)
        {
            Run(connection, "ATTACH DATABASE ':memory:' AS sys;" + Tables);
            // Any listed database reports Status ONLINE and UserAccess MULTI_USER, and every other
            // property gives null, whereas SQL Server returns the database's actual state and
            // answers many more properties such as Collation or Recovery.
            connection.CreateFunction("DatabasePropertyEx", (string name, string property) =>
                !Databases(dataDir).Contains(name, StringComparer.OrdinalIgnoreCase) ? null
                : property.Equals("Status", StringComparison.OrdinalIgnoreCase) ? "ONLINE"
                : property.Equals("UserAccess", StringComparison.OrdinalIgnoreCase) ? "MULTI_USER" : null);
        }

        /// <summary>
        /// Fills the sys views afresh from the data folder and the connected database's metadata
        /// </summary>
        public static void Refresh(SqliteConnection c, string dataDir)
        {
            Run(c, "DELETE FROM sys.sysdatabases; DELETE FROM sys.schemas; DELETE FROM sys.sysobjects; DELETE FROM sys.syscolumns; DELETE FROM sys.identity_columns; DELETE FROM sys.indexes; DELETE FROM sys.sysindexkeys; DELETE FROM sys.sysforeignkeys;");
            int dbid = 1;
            foreach (string name in Databases(dataDir))
            {
                Insert(c, "sysdatabases", name, dbid);
                // Ids run master 1, then 5, 6 and on, and no tempdb, model or msdb rows exist,
                // unlike SQL Server, where those three system databases hold ids 2 to 4.
                dbid = dbid == 1 ? 5 : dbid + 1;
            }
            // Only dbo is listed, while SQL Server also has schemas such as sys, guest and
            // INFORMATION_SCHEMA.
            Insert(c, "schemas", "dbo", 1, 1);

            var objects = Query(c, "SELECT name, 100 + rowid, type FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite!_%' ESCAPE '!' ORDER BY rowid");
            var ids = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (object[] o in objects) ids[(string)o[0]] = (long)o[1];

            foreach (object[] o in objects)
            {
                string table = (string)o[0];
                long id = (long)o[1];
                bool isTable = (string)o[2] == "table";
                Insert(c, "sysobjects", table, id, isTable ? "U" : "V", 1, isTable ? 3 : 2);

                var columns = Query(c, "SELECT cid + 1, name, type, pk FROM pragma_table_info(@p)", table);
                foreach (object[] column in columns) Insert(c, "syscolumns", column[1], id, column[0]);
                if (!isTable) continue;

                var pk = columns.Where(k => (long)k[3] > 0).OrderBy(k => (long)k[3]).ToList();
                var indexes = Query(c, "SELECT name, \"unique\", origin FROM pragma_index_list(@p) ORDER BY origin <> 'pk', name", table);
                int indexId = 1;
                if (pk.Count == 1 && ((string)pk[0][2]).Equals("INTEGER", StringComparison.OrdinalIgnoreCase))
                {
                    // INTEGER PRIMARY KEY is SQLite's rowid: generated like an identity, and with no index of its own
                    Insert(c, "identity_columns", id, pk[0][1], pk[0][0]);
                    Insert(c, "indexes", id, "PK_" + table, indexId, 1, 1, 0);
                    Insert(c, "sysindexkeys", id, indexId, pk[0][0], 1);
                    indexId++;
                }
                foreach (object[] index in indexes)
                {
                    string origin = (string)index[2];
                    Insert(c, "indexes", id, index[0], indexId, index[1], origin == "pk" ? 1 : 0, origin == "u" ? 1 : 0);
                    foreach (object[] key in Query(c, "SELECT seqno + 1, cid + 1 FROM pragma_index_info(@p)", index[0]))
                        Insert(c, "sysindexkeys", id, indexId, key[1], key[0]);
                    indexId++;
                }

                foreach (object[] fk in Query(c, "SELECT id, seq, \"table\", \"from\", \"to\" FROM pragma_foreign_key_list(@p) ORDER BY id, seq", table))
                {
                    string referenced = (string)fk[2];
                    var referencedColumns = Query(c, "SELECT cid + 1, name, pk FROM pragma_table_info(@p)", referenced);
                    object rkey = fk[4] is string
                        ? referencedColumns.First(k => ((string)k[1]).Equals((string)fk[4], StringComparison.OrdinalIgnoreCase))[0]
                        : referencedColumns.First(k => (long)k[2] == (long)fk[1] + 1)[0];
                    object fkey = columns.First(k => ((string)k[1]).Equals((string)fk[3], StringComparison.OrdinalIgnoreCase))[0];
                    Insert(c, "sysforeignkeys", id * 100 + (long)fk[0] + 1, id, ids[referenced], fkey, rkey, (long)fk[1] + 1);
                }
            }
        }

        /// <summary>
        /// master, then each NAME.db of the data folder
        /// </summary>
        private static List<string> Databases(string dataDir)
        {
            var names = Directory.GetFiles(dataDir, "*.db").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            names.Insert(0, "master");
            return names;
        }

        #endregion

        #region SQLite Helpers

        private static void Run(SqliteConnection c, string sql)
        {
            using (SqliteCommand command = c.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        private static List<object[]> Query(SqliteConnection c, string sql, object parameter = null)
        {
            var rows = new List<object[]>();
            using (SqliteCommand command = c.CreateCommand())
            {
                command.CommandText = sql;
                if (parameter != null) command.Parameters.AddWithValue("@p", parameter);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        private static void Insert(SqliteConnection c, string view, params object[] values)
        {
            using (SqliteCommand command = c.CreateCommand())
            {
                command.CommandText = "INSERT INTO sys." + view + " VALUES (" + string.Join(", ", values.Select((v, i) => "@v" + i)) + ")";
                for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@v" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        #endregion
    }
}
