using System;
using System.Data;
using System.Data.SqlClient;
using FENLEVIA.Base.DataAccess;
using Xunit;

namespace FENLEVIA.DataAccess.Tests
{
    /// <summary>
    /// MPSqlCommand: a command on a closed connection opens it and runs; one that fails on an open connection
    /// runs once and gives the server's error; a string parameter with no value goes as a database null
    /// </summary>
    [Collection("StandIn")]
    public class CommandTests
    {
        #region Member Variables

        // unpooled, so that the stand-in's temporary table goes with the connection
        private readonly string _connectionString;

        #endregion

        #region Constructors

        public CommandTests(StandInFixture fixture)
        {
            // Pooling is off because a pooled connection would survive Dispose, and its temporary
            // table with it, into other tests.
            _connectionString = ConnectionStrings.ConnectionString + ";Pooling=false";
        }

        #endregion

        #region Tests

        [Fact]
        public void ExecuteNonQueryOpensAClosedConnectionAndRunsAFailedBatchOnce()
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                // The connection is never opened here, so this line checks that MPSqlCommand opens
                // a closed connection itself.
                new MPSqlCommand("CREATE TEMP TABLE Scratch (n INTEGER)", connection).ExecuteNonQuery();

                MPSqlCommand batch = new MPSqlCommand("INSERT INTO Scratch VALUES (1); SELECT * FROM Missing", connection);
                // The batch inserts a row before it fails. A count of 1 afterwards shows it ran
                // once; a retry would leave 2.
                Assert.Contains("no such table: Missing", Assert.Throws<SqlException>(() => batch.ExecuteNonQuery()).Message);
                Assert.Equal(1, Convert.ToInt32(new MPSqlCommand("SELECT COUNT(*) FROM Scratch", connection).ExecuteScalar()));
            }
        }

        [Fact]
        public void EndExecuteNonQueryGivesTheServersError()
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                connection.Open();
                MPSqlCommand command = new MPSqlCommand("SELECT * FROM Missing", connection);
                // On an open connection the server's error comes out of EndExecuteNonQuery, not
                // BeginExecuteNonQuery.
                IAsyncResult result = command.BeginExecuteNonQuery();

                Assert.Contains("no such table: Missing", Assert.Throws<SqlException>(() => command.EndExecuteNonQuery(result)).Message);
            }
        }

        [Fact]
        public void AStringParameterWithNoValueIsSentAsNull()
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                MPSqlCommand command = new MPSqlCommand("SELECT @value", connection);
                // A null value of a sized NVarChar(50) parameter must reach the server as DBNull.
                command.Parameters.Add(ParameterProcess.StringParameter(null));

                Assert.Equal(DBNull.Value, command.ExecuteScalar());
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// A data-layer class, for AbstractProcess's parameter helper
        /// </summary>
        private class ParameterProcess : AbstractProcess
        {
            public ParameterProcess() : base(string.Empty)
            {
            }

            public static SqlParameter StringParameter(string value)
            {
                return CreateSqlParameter("@value", SqlDbType.NVarChar, 50, value);
            }
        }

        #endregion
    }
}
