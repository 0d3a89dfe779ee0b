/*
 * Checks how DataFactory reads a user table given its bracketed qualified name: a read capped at a
 * row count, a read narrowed by a WHERE text plus an extra condition, row counts with the same
 * filters, and ParseSqlStatement. The filters are passed as ready SQL fragments, the second
 * starting with AND so it follows the first. Values are compared as boxed objects, so each column
 * must come back as the exact .NET type expected.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace FENLEVIA.DataAccess.Tests
{
    /// <summary>
    /// The user's rows, as the record cards and the search screen read them
    /// </summary>
    [Collection("StandIn")]
    public class UserTableTests
    {
        #region Member Variables

        private readonly DataFactory _factory;

        #endregion

        #region Constructors

        public UserTableTests(StandInFixture fixture)
        {
            _factory = new DataFactory(ConnectionStrings.ConnectionString);
        }

        #endregion

        #region Tests

        [Fact]
        public void RetrieveUserTableWithTopGivesTypedValuesAndNulls()
        {
            // The arguments are the qualified name, the name given to the returned DataTable
            // (checked below) and the row cap of 2.
            DataTable customers = _factory.RetrieveUserTable("[dbo].[Customer]", "Customer", 2);

            Assert.Equal("Customer", customers.TableName);
            Assert.Equal(2, customers.Rows.Count);
            DataRow ada = customers.Rows[0];
            // Comparing against boxed values means CustomerId must arrive as Int32, IsActive as
            // Boolean and Joined as DateTime.
            Assert.Equal(1, ada["CustomerId"]);
            Assert.Equal("Ada", ada["Name"]);
            Assert.Equal(true, ada["IsActive"]);
            Assert.Equal(new DateTime(2020, 1, 2, 10, 30, 0), ada["Joined"]);
            Assert.Equal(new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff"), ada["Token"]);
            // Missing values come back as DBNull.Value, not null.
            Assert.Equal(DBNull.Value, customers.Rows[1]["Email"]);
            Assert.Equal(DBNull.Value, customers.Rows[1]["Joined"]);
        }

        [Fact]
        public void RetrieveUserTableWithTopZeroGivesColumnsOnly()
        {
            // A cap of 0 returns no rows yet keeps the columns, and empty filter texts apply no
            // filter.
            DataTable products = _factory.RetrieveUserTable("[dbo].[Product]", "Product", "", "", 0);

            Assert.Empty(products.Rows);
            Assert.Equal(new[] { "Code", "Title", "Price", "Picture" }, products.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // Price must be read as double and Picture as byte[].
            Assert.Equal(new[] { typeof(string), typeof(string), typeof(double), typeof(byte[]) }, products.Columns.Cast<DataColumn>().Select(c => c.DataType));
        }

        [Fact]
        public void RetrieveUserTableWithIntegrityAndWhereClause()
        {
            DataTable orders = _factory.RetrieveUserTable("[dbo].[Order]", "Order", " WHERE [CustomerId] =  1", "", 10);
            // The AND condition is joined to the WHERE text, so only the P1 line with Quantity
            // over 100 remains.
            DataTable lines = _factory.RetrieveUserTable("[dbo].[OrderLine]", "OrderLine", " WHERE [ProductCode] =  'P1'", " AND [Quantity] > 100", 10);

            Assert.Equal(new[] { 10, 11 }, orders.Rows.Cast<DataRow>().Select(r => (int)r["OrderId"]));
            Assert.Equal(DBNull.Value, orders.Rows[1]["Note"]);
            Assert.Single(lines.Rows);
            // 5000000000 does not fit in Int32, so Quantity must be long; the L suffix boxes the
            // expected value as Int64 so the compare can match.
            Assert.Equal(5000000000L, lines.Rows[0]["Quantity"]);
        }

        [Fact]
        public void RetrieveUserTableCounts()
        {
            // All three orders are counted without filters, 2 belong to customer 1, and 1 of those
            // has Note 'first'.
            Assert.Equal(3, _factory.RetrieveUserTableCount("[dbo].[Order]"));
            Assert.Equal(2, _factory.RetrieveUserTableCount("[dbo].[Order]", " WHERE [CustomerId] =  1", ""));
            Assert.Equal(1, _factory.RetrieveUserTableCount("[dbo].[Order]", " WHERE [CustomerId] =  1", " AND [Note] = 'first'"));
        }

        [Fact]
        public void ParseSqlStatementAcceptsAGoodStatement()
        {
            string message;

            // The doubled quote inside the literal must parse, and on success the message is an
            // empty string rather than null.
            Assert.True(_factory.ParseSqlStatement("SELECT TOP 1 * FROM [dbo].[Customer] WHERE [Name] = 'Cleo''s Shop'", out message));
            Assert.Equal(string.Empty, message);
        }

        [Fact]
        public void ParseSqlStatementReturnsTheServersMessage()
        {
            string message;

            Assert.False(_factory.ParseSqlStatement("SELECT TOP 1 * FROM [dbo].[Customer] WHERE [Nickname] = 'Ada'", out message));
            // On failure the call returns false and the message carries the server's error text.
            Assert.Contains("no such column: Nickname", message);
        }

        #endregion
    }
}
