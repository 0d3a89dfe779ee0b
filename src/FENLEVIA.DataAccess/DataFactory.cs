/*
 * Reads SQL Server catalog data (databases, tables, views, schemas, keys, indexes, identity
 * columns, foreign keys) and rows from user tables, returning DataTables, strings or counts. Every
 * method follows one pattern: it builds a DataSet and a SqlDataAdapter whose "Table" mapping names
 * the result, calls StartConnectionContext, binds an MPSqlCommand to the inherited Connection,
 * fills or executes, and returns the first table or the scalar. CommitTransactionContext runs in a
 * finally block, so it is paired with the start on success and on exception.
 * RetrieveTableCollection() calls the two key-count methods for each row, so those nested
 * Start/Commit pairs run while its own context is still open.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using FENLEVIA.Base;
using FENLEVIA.Base.DataAccess;



namespace FENLEVIA.DataAccess
{
    /// <summary>
    /// Gets the connection context (Connection, StartConnectionContext, CommitTransactionContext,
    /// IsTransactionContext, IsConnectionContext) from AbstractProcess. Each public method opens
    /// and ends its own context, so callers do not need to start one first.
    /// </summary>
    public class DataFactory : AbstractProcess, IDisposable
    {
        #region Constructors

        /// <summary>
        /// Only hands the connection string to the base class. The constructor itself runs no
        /// query.
        /// </summary>
        public DataFactory(string connectionString) : base(connectionString)
        {
        }

        #endregion 

        #region Retrieval Methods

        /// <summary>
        /// Retrieves the databases
        /// </summary>
        public DataTable RetrieveDatabases()
        {
            // The DataSet name and the mapping target are the same. The single returned table
            // therefore carries the catalog name, for example "sysdatabases".
            DataSet ds = new DataSet("sysdatabases");
            SqlDataAdapter adapter = new SqlDataAdapter();
            // ADO.NET names the first result set "Table" by default. This mapping renames it, so
            // ds.Tables[0].TableName becomes "sysdatabases" instead of "Table".
            adapter.TableMappings.Add("Table", "sysdatabases");
            
            try
            {
                // Must run before Connection is read below, because the command is bound to
                // whatever connection the base class holds at this point.
                StartConnectionContext();

                string sql = "SELECT name ";
                sql += "FROM sys.sysdatabases ";
                // Skips the four system databases by name, so only user databases are listed.
                sql += "WHERE name NOT IN('master', 'tempdb', 'model', 'msdb') ";
                // Keeps only databases that are ONLINE and in MULTI_USER mode. A database that is
                // offline, restoring, or set to SINGLE_USER or RESTRICTED_USER is left out even if
                // it exists.
                sql += "AND DatabasePropertyEx(name,'Status') = 'ONLINE' ";
                sql += "AND DatabasePropertyEx(name,'UserAccess') = 'MULTI_USER'";

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                // The adapter needs the underlying SqlCommand, not the MPSqlCommand wrapper. This
                // is why command.Command is passed here.
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                // The result has one "name" column and one row per qualifying database. When no
                // database qualifies, the table is empty but still present.
                return ds.Tables[0];
            }
            catch (SqlException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs on success and on rethrow alike, so the context opened above is ended on
                // every path.
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Runs the sql statement and reports whether it succeeded
        /// </summary>
        public bool ParseSqlStatement(string sqlStatement, out string message)
        {
            // An out parameter must be assigned on every path. A successful run therefore reports
            // an empty message.
            message = string.Empty;

            DataSet ds = new DataSet("testobject");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "testobject");

            try
            {
                StartConnectionContext();

                MPSqlCommand command = new MPSqlCommand(sqlStatement);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command.Command;
                // Fill really executes the statement rather than only compiling it, so any data or
                // schema changes it makes take effect. Any result rows are loaded and then
                // dropped.
                adapter.Fill(ds);

                return true;
            }
            catch (SqlException ex)
            {
                // Only SqlException is turned into false with the server's message, for example a
                // syntax error. Any other exception type propagates to the caller.
                message = ex.Message;
                return false;
            }
            finally
            {
                // The context is still ended whether the method returns true, returns false or
                // throws.
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the table metadata using the id of the table
        /// </summary>
        /// <param name="objectId"></param>
        public DataTable RetrieveTable(int objectId)
        {
            DataSet ds = new DataSet("sysobjects");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "sysobjects");

            try
            {
                StartConnectionContext();

                // xtype 'U' selects user tables. The mask keeps the low four bits of sysstat, so a
                // row with sysstat 0x73 gives 0x73 & 0xF = 3 and passes, while 0x72 gives 2 and is
                // excluded.
                string sql = "SELECT * FROM sys.sysobjects WHERE xtype = 'U' AND sysstat & 0xf = 3 ";
                sql += "AND Id = ";
                // The id is an int, so its text form can only be digits and an optional minus
                // sign. For objectId 245575913 the clause becomes "AND Id = 245575913".
                sql += objectId.ToString();

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                // Holds every sysobjects column. The table has one row when the id matches a
                // qualifying table and is empty otherwise.
                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the table metadata using the name of the table
        /// </summary>
        /// <param name="name"></param>
        public DataTable RetrieveTable(string name)
        {
            DataSet ds = new DataSet("sysobjects");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "sysobjects");

            try
            {
                StartConnectionContext();

                string sql = "SELECT * FROM sys.sysobjects WHERE xtype = 'U' AND sysstat & 0xf = 3 ";
                // The name is passed as a parameter rather than spliced into the text, so quotes
                // in a table name need no escaping.
                sql += "AND name = @name";

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                // A null value would leave @name with no value, and the query would fail. Null is
                // therefore sent as an empty string, so the query still runs.
                command.Command.Parameters.AddWithValue("@name", name ?? string.Empty);
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the name of a column by its order in the table
        /// </summary>
        /// <param name="objectId"></param>
        /// <param name="columnOrder"></param>
        public string RetrieveColumnName(int objectId, int columnOrder)
        {
            try
            {
                StartConnectionContext();

                // syscolumns is keyed by object id and column ordinal (colid). For objectId 50 and
                // columnOrder 2, the text is "... WHERE id = 50 AND colid = 2".
                string sql = "SELECT * FROM sys.syscolumns WHERE id = ";
                sql += objectId.ToString();
                sql += " AND colid = ";
                sql += columnOrder.ToString();

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                // The result comes from the wrapper's ExecuteScalar turned into text. No DataSet
                // or adapter is used here.
                return command.ExecuteScalar().ToString();
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }

        }
        /// <summary>
        /// Retrieves the view metadata using the id of the view
        /// </summary>
        /// <param name="objectId"></param>
        public DataTable RetrieveView(int objectId)
        {
            DataSet ds = new DataSet("sysobjects");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "sysobjects");

            try
            {
                StartConnectionContext();

                // Same shape as the table lookup, but xtype 'V' selects views and the sysstat mask
                // must equal 2 instead of 3. For example, 0x62 & 0xF = 2.
                string sql = "SELECT * FROM sys.sysobjects WHERE xtype = 'V' AND sysstat & 0xf = 2 ";
                sql += "AND Id = ";
                sql += objectId.ToString();

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the view metadata using the name of the view
        /// </summary>
        /// <param name="name"></param>
        public DataTable RetrieveView(string name)
        {
            DataSet ds = new DataSet("sysobjects");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "sysobjects");

            try
            {
                StartConnectionContext();

                string sql = "SELECT * FROM sys.sysobjects WHERE xtype = 'V' AND sysstat & 0xf = 2 ";
                sql += "AND name = @name";

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                // Same null-to-empty rule as the table-by-name lookup, so @name always has a
                // value.
                command.Command.Parameters.AddWithValue("@name", name ?? string.Empty);
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the primary key constraint metadata
        /// </summary>
        /// <param name="objectId"></param>
        public DataTable RetrievePrimaryKey(int objectId)
        {
            DataSet ds = new DataSet("sysindexes");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "sysindexes");

            try
            {
                StartConnectionContext();

                // The same column list is shared by the primary key, unique key and unique index
                // lookups. Callers can therefore read all three results the same way.
                string sql = "SELECT b.id, a.index_id, a.name, b.colid, a.is_unique, a.is_primary_key, a.is_unique_constraint ";
                sql += "FROM sys.indexes a ";
                // sysindexkeys holds one row per key column, so an index on two columns produces
                // two rows with the same index_id and name but different colid values.
                sql += "INNER JOIN sys.sysindexkeys b ";
                sql += "ON a.object_id = b.id ";
                sql += "AND a.index_id = b.indid ";
                sql += "WHERE a.object_id = ";
                sql += objectId.ToString();
                // A table has at most one primary key. The result is therefore empty, or holds one
                // row per primary key column.
                sql += " AND a.is_primary_key = 1";

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the unique key constraint metadata
        /// </summary>
        /// <param name="objectId"></param>
        public DataTable RetrieveUniqueKey(int objectId)
        {
            DataSet ds = new DataSet("sysindexes");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "sysindexes");

            try
            {
                StartConnectionContext();

                string sql = "SELECT b.id, a.index_id, a.name, b.colid, a.is_unique, a.is_primary_key, a.is_unique_constraint ";
                sql += "FROM sys.indexes a ";
                sql += "INNER JOIN sys.sysindexkeys b ";
                sql += "ON a.object_id = b.id ";
                sql += "AND a.index_id = b.indid ";
                sql += "WHERE a.object_id = ";
                sql += objectId.ToString();
                // Keeps only indexes created by UNIQUE constraints. Unique indexes backing a
                // primary key are flagged is_primary_key instead and do not appear here.
                sql += " AND a.is_unique_constraint = 1";

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the unique index metadata
        /// </summary>
        /// <param name="objectId"></param>
        public DataTable RetrieveUniqueIndex(int objectId)
        {
            DataSet ds = new DataSet("sysindexes");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "sysindexes");

            try
            {
                StartConnectionContext();

                string sql = "SELECT b.id, a.index_id, a.name, b.colid, a.is_unique, a.is_primary_key, a.is_unique_constraint ";
                sql += "FROM sys.indexes a ";
                sql += "INNER JOIN sys.sysindexkeys b ";
                sql += "ON a.object_id = b.id ";
                sql += "AND a.index_id = b.indid ";
                sql += "WHERE a.object_id = ";
                sql += objectId.ToString();
                // All three flags together keep unique indexes that were created directly, leaving
                // out those behind a primary key or a UNIQUE constraint. Each result row is again
                // one key column.
                sql += " AND a.is_unique_constraint = 0 AND a.is_primary_key = 0 AND a.is_unique = 1";

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the identity column metadata
        /// </summary>
        /// <param name="objectId"></param>
        public DataTable RetrieveIdentity(int objectId)
        {
            DataSet ds = new DataSet("identity_columns");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "identity_columns");

            try
            {
                StartConnectionContext();

                // SQL Server allows at most one identity column per table, so this returns zero or
                // one row with that column's seed, increment and related data.
                string sql = "SELECT * FROM sys.identity_columns WHERE object_id = ";
                sql += objectId.ToString();

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the foreign key metadata from the table that is being viewed
        /// </summary>
        /// <param name="objectId"></param>
        public DataTable RetrieveParentKeys(int objectId)
        {
            DataSet ds = new DataSet("sysforeignkeys");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "sysforeignkeys");

            try
            {
                StartConnectionContext();

                // fkeyid is the table that declares the foreign key. The rows are therefore this
                // table's outgoing references, one row per referencing column pair.
                string sql = "SELECT * FROM sys.sysforeignkeys WHERE fkeyId = ";
                sql += objectId.ToString();

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the foreign key metadata from tables related to the parent
        /// </summary>
        /// <param name="objectId"></param>
        public DataTable RetrieveChildKeys(int objectId)
        {
            DataSet ds = new DataSet("sysforeignkeys");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "sysforeignkeys");

            try
            {
                StartConnectionContext();

                // rkeyid is the referenced table. The rows are other tables' foreign keys that
                // point at this table, and a self-reference appears both here and in the parent
                // lookup.
                string sql = "SELECT * FROM sys.sysforeignkeys WHERE rkeyId = ";
                sql += objectId.ToString();

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the count of foreign keys from the table that is being viewed
        /// </summary>
        /// <param name="objectId"></param>
        public int RetrieveParentKeyCount(int objectId)
        {            
            int count = 0;            
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "sysforeignkeys");

            try
            {
                StartConnectionContext();

                // Counts sysforeignkeys rows, which are per column rather than per constraint. A
                // single two-column foreign key therefore adds 2 to the count.
                string sql = "SELECT COUNT(*) FROM sys.sysforeignkeys WHERE fkeyId = ";
                sql += objectId.ToString();

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                // COUNT(*) yields an SQL int, which unboxes directly to int. A table with no
                // outgoing keys gives 0.
                count = (int) (command.ExecuteScalar());

                return count;
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the count of foreign keys from tables related to the parent
        /// </summary>
        /// <param name="objectId"></param>
        public int RetrieveChildKeyCount(int objectId)
        {
            int count = 0;           
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "sysforeignkeys");

            try
            {
                StartConnectionContext();

                // Counts the referencing column pairs in other tables that point at this one. It
                // uses the same per-column counting as the parent count.
                string sql = "SELECT COUNT(*) FROM sys.sysforeignkeys WHERE rkeyId = ";
                sql += objectId.ToString();

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                count = (int) (command.ExecuteScalar());

                return count;
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the table collection metadata
        /// </summary>
        public DataTable RetrieveTableCollection()
        {
            DataSet ds = new DataSet("sysobjects");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "sysobjects");

            try
            {
                StartConnectionContext();

                // RowCount and RelatedCount are constant zero columns, so the DataTable has slots
                // to write into. The column order is Id(0), SchemaName(1), TableName(2),
                // RowCount(3), RelatedCount(4). Only RelatedCount is filled below, and RowCount
                // stays 0.
                string sql = "SELECT a.Id, b.name AS SchemaName, a.name AS TableName, CAST(0 AS INT) AS [RowCount], CAST(0 AS INT) AS [RelatedCount] FROM sys.sysobjects a INNER JOIN sys.schemas b ON a.uid = b.schema_id WHERE a.XType = 'U' AND a.name NOT LIKE '%sysdiagrams%' ORDER BY a.name";

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);


                // retrieve the related items
                if (ds.Tables[0] != null)
                {
                    // Issues two count queries per table, so 40 tables cost 80 extra queries. Each
                    // one runs its own Start/Commit pair inside this method's open context.
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        // retrieve out side reference counts
                        int relatedCount = RetrieveChildKeyCount(int.Parse(ds.Tables[0].Rows[i][0].ToString())) + RetrieveParentKeyCount(int.Parse(ds.Tables[0].Rows[i][0].ToString()));
                        // Index 4 is RelatedCount. A table with 2 outgoing and 3 incoming foreign
                        // key column pairs gets 5, and a self-referencing pair is counted on both
                        // sides.
                        ds.Tables[0].Rows[i][4] = relatedCount;
                    }
                    // Marks the edited rows as Unchanged, so the caller receives a table with no
                    // pending modifications from the RelatedCount writes.
                    ds.Tables[0].AcceptChanges();
                }

                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the table collection metatdata
        /// </summary>
        public DataTable RetrieveTableCollection(int schemaId)
        {
            DataSet ds = new DataSet("sysobjects");

            try
            {              
                SqlDataAdapter adapter = new SqlDataAdapter();
                adapter.TableMappings.Add("Table", "sysobjects");

                StartConnectionContext();

                // sysobjects.uid holds the owning schema id, so this lists user tables in one
                // schema. Objects with an id of 100 or less are excluded, as are names containing
                // "sysdiagrams".
                string sql = "SELECT * FROM sys.sysobjects WHERE xtype = 'U' AND sysstat & 0xf = 3 AND ID > 100 AND name NOT LIKE '%sysdiagrams%' AND uid = ";
                sql += schemaId.ToString();

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the table collection metatdata
        /// </summary>
        public DataTable RetrieveTableCollection(string schemaName)
        {
            DataSet ds = new DataSet("sysobjects");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "sysobjects");

            try
            {
                StartConnectionContext();

                // Resolves the schema by name through sys.schemas instead of by id. This uses the
                // same filters as the id-based overload and returns only sysobjects columns (a.*).
                string sql = "SELECT a.* FROM sys.sysobjects a INNER JOIN sys.schemas b ON a.UID = b.schema_id WHERE a.xtype = 'U' AND a.name NOT LIKE '%sysdiagrams%' AND a.sysstat & 0xf = 3 AND ID > 100 AND b.name = @schemaName";

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                // A null schema name is sent as an empty string, so @schemaName always has a value
                // and the query still runs.
                command.Command.Parameters.AddWithValue("@schemaName", schemaName ?? string.Empty);
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the view collection metatdata
        /// </summary>
        public DataTable RetrieveViewCollection()
        {
            DataSet ds = new DataSet("sysobjects");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "sysobjects");

            try
            {
                StartConnectionContext();

                // Lists views in every schema that match the view sysstat mask, keeping only
                // objects with an id above 100.
                string sql = "SELECT * FROM sys.sysobjects WHERE xtype = 'V' AND sysstat & 0xf = 2 AND ID > 100";

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }


        /// <summary>
        /// Retrieves the view collection metatdata
        /// </summary>
        public DataTable RetrieveViewCollection(int schemaId)
        {
            DataSet ds = new DataSet("sysobjects");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "sysobjects");


            try
            {
                StartConnectionContext();

                // Filters the same view list by the uid column. For schemaId 5 the clause ends
                // with "AND uid = 5".
                string sql = "SELECT * FROM sys.sysobjects WHERE xtype = 'V' AND sysstat & 0xf = 2 AND ID > 100 AND uid = ";
                sql += schemaId.ToString();

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the view collection metatdata
        /// </summary>
        public DataTable RetrieveViewCollection(string schemaName)
        {
            DataSet ds = new DataSet("sysobjects");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "sysobjects");


            try
            {
                StartConnectionContext();

                // Joins to sys.schemas to filter views by schema name. The unqualified sysstat and
                // ID resolve to sysobjects, since sys.schemas has no such columns.
                string sql = "SELECT a.* FROM sys.sysobjects a INNER JOIN sys.schemas b ON a.UID = b.schema_id WHERE a.xtype = 'V' AND sysstat & 0xf = 2 AND ID > 100 AND b.name = @schemaName";

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                command.Command.Parameters.AddWithValue("@schemaName", schemaName ?? string.Empty);
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves a collection of schemas
        /// </summary>
        public DataTable RetrieveSchemaCollection()
        {
            DataSet ds = new DataSet("schemas");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "schemas");


            try
            {
                StartConnectionContext();

                // Leaves out schemas with id 10000 or higher and the guest, INFORMATION_SCHEMA and
                // sys schemas. What remains are the schemas a caller would browse.
                string sql = "SELECT * FROM sys.schemas WHERE schema_id < 10000 AND name NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys')";

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves a collection of schemas
        /// </summary>
        /// <param name="schemaId"></param>
        public DataTable RetrieveSchemaCollection(int schemaId)
        {
            DataSet ds = new DataSet("schemas");
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", "schemas");

            try
            {
                StartConnectionContext();

                // Returns the schema with this id as a single row, or an empty table when no
                // schema has that id.
                string sql = "SELECT * FROM sys.schemas WHERE schema_id = ";
                sql += schemaId.ToString();

                MPSqlCommand command = new MPSqlCommand(sql);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the user defined object
        /// </summary>
        public DataTable RetrieveUserTable(string qualifiedName, string tableName, int count)
        {            
            // The table is named after tableName, so the result can be told apart from results of
            // other user tables.
            DataSet ds = new DataSet(tableName);
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", tableName);

            try
            {
                StartConnectionContext();

                // The text is assembled as given. qualifiedName "[dbo].[Orders]" with count 50
                // becomes "SELECT TOP 50 * FROM [dbo].[Orders]", so the caller must pass a name
                // that SQL Server can parse. A count of 0 returns an empty table that still
                // carries the columns.
                MPSqlCommand command = new MPSqlCommand("SELECT TOP " + count.ToString() + " * FROM " + qualifiedName);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the user defined object
        /// </summary>
        public DataTable RetrieveUserTable(string qualifiedName, string tableName, string integrityClause, string whereClause, int count)
        {
            DataSet ds = new DataSet(tableName);
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.TableMappings.Add("Table", tableName);

            try
            {
                StartConnectionContext();

                // integrityClause and whereClause are inserted verbatim with single spaces between
                // them, so each must carry its own keywords. For example, "INNER JOIN ..." plus
                // "WHERE Id > 10" gives "SELECT TOP 50 * FROM x INNER JOIN ... WHERE Id > 10 ORDER
                // BY 1". Either clause may be empty. ORDER BY 1 sorts by the first result column.
                MPSqlCommand command = new MPSqlCommand("SELECT TOP " + count.ToString() + " * FROM " + qualifiedName + " " + integrityClause + " " + whereClause + " ORDER BY 1");
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command.Command;
                adapter.Fill(ds);

                return ds.Tables[0];
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the count of a user table
        /// </summary>
        public int RetrieveUserTableCount(string qualifiedName)
        {
           
            int count = 0;

            try
            {
                StartConnectionContext();

                // Counts every row of the named object with no filter. The name is spliced into
                // the text as given, like in RetrieveUserTable.
                MPSqlCommand command = new MPSqlCommand("SELECT COUNT(*) FROM " + qualifiedName);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                count = (int) (command.ExecuteScalar());

                return (count);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }

        /// <summary>
        /// Retrieves the count of a user table
        /// </summary>
        public int RetrieveUserTableCount(string qualifiedName, string integrityClause, string whereClause)
        {
            int count = 0;

            try
            {
                StartConnectionContext();

                // Builds the same FROM, join and filter text as the filtered RetrieveUserTable,
                // without TOP or ORDER BY. The count therefore matches the full filtered set
                // rather than the rows returned there.
                MPSqlCommand command = new MPSqlCommand("SELECT COUNT(*) FROM " + qualifiedName + " " + integrityClause + " " + whereClause);
                command.Connection = Connection;
                command.CommandType = CommandType.Text;
                count = (int) (command.ExecuteScalar());

                return (count);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                CommitTransactionContext();
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Explicit interface implementation, so this is reached through IDisposable, for example a
        /// using block, not through a DataFactory reference.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Both branches make the same call. Whether a transaction context or only a connection
            // context is open, CommitTransactionContext ends it, and when neither flag is set
            // nothing runs.
            if (this.IsTransactionContext)
            {
                CommitTransactionContext();
            }
            else if (this.IsConnectionContext)
            {
                CommitTransactionContext();
            }
        }

        #endregion
    }
}
