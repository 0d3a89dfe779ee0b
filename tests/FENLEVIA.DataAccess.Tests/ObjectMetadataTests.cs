/*
 * Checks the DataFactory calls that list and look up the tables and views of the sample database,
 * which holds the tables Customer, Order, OrderLine and Product and the view CustomerOrders. The
 * class shares the fixture of the "StandIn" collection, which sets
 * ConnectionStrings.ConnectionString to that database before any test class is built. Object ids
 * are never written into the tests but looked up by name through StandInFixture.ObjectId, so the
 * asserts hold whatever ids the server hands out.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace FENLEVIA.DataAccess.Tests
{
    /// <summary>
    /// Tables, views and their columns, by id, by name and by schema
    /// </summary>
    [Collection("StandIn")]
    public class ObjectMetadataTests
    {
        #region Member Variables

        private readonly DataFactory _factory;

        #endregion

        #region Constructors

        /// <summary>
        /// Taking the fixture makes xUnit build it first, so ConnectionStrings.ConnectionString
        /// already names the sample database when the factory below is created.
        /// </summary>
        public ObjectMetadataTests(StandInFixture fixture)
        {
            _factory = new DataFactory(ConnectionStrings.ConnectionString);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Sorting by name lets a test compare names without relying on the server's row order,
        /// e.g. rows "Product", "Customer" give ["Customer", "Product"]; the cast to string throws
        /// if the column holds a non-string value.
        /// </summary>
        private static string[] Names(DataTable table, string column)
        {
            return table.Rows.Cast<DataRow>().Select(r => (string)r[column]).OrderBy(n => n).ToArray();
        }

        #endregion

        #region Tests

        [Fact]
        public void RetrieveTableCollectionCountsRelatedTables()
        {
            DataTable tables = _factory.RetrieveTableCollection();

            // Unlike Names, this compares the rows in the order they come back, so the call must
            // also return the tables in this order.
            Assert.Equal(new[] { "Customer", "Order", "OrderLine", "Product" }, tables.Rows.Cast<DataRow>().Select(r => (string)r["TableName"]));
            Assert.All(tables.Rows.Cast<DataRow>(), r => Assert.Equal("dbo", r["SchemaName"]));
            // The counts pair up with the names above by position, so Order and OrderLine must
            // each report 2 and the others 1.
            Assert.Equal(new[] { 1, 2, 2, 1 }, tables.Rows.Cast<DataRow>().Select(r => (int)r["RelatedCount"]));
            // Rows[1] is Order because of the order asserted above.
            Assert.Equal(StandInFixture.ObjectId("Order"), tables.Rows[1]["Id"]);
        }

        [Fact]
        public void RetrieveTableByIdAndByName()
        {
            int id = StandInFixture.ObjectId("OrderLine");

            DataTable byId = _factory.RetrieveTable(id);
            // The single-table lookup uses the lowercase columns name, uid and id rather than the
            // TableName, SchemaName and Id of the collection.
            Assert.Equal("OrderLine", byId.Rows[0]["name"]);
            Assert.Equal(1, byId.Rows[0]["uid"]);
            Assert.Equal(id, _factory.RetrieveTable("OrderLine").Rows[0]["id"]);
            // CustomerOrders is a view, so the table lookup by name gives an empty table rather
            // than an error.
            Assert.Empty(_factory.RetrieveTable("CustomerOrders").Rows);
        }

        [Fact]
        public void RetrieveViewByIdAndByName()
        {
            DataTable byName = _factory.RetrieveView("CustomerOrders");
            int id = (int)byName.Rows[0]["id"];

            // xtype is trimmed first so a value padded with spaces still matches "V".
            Assert.Equal("V", ((string)byName.Rows[0]["xtype"]).Trim());
            Assert.Equal("CustomerOrders", _factory.RetrieveView(id).Rows[0]["name"]);
            // A table's id passed to the view lookup gives no rows.
            Assert.Empty(_factory.RetrieveView(StandInFixture.ObjectId("Customer")).Rows);
        }

        [Fact]
        public void RetrieveTableCollectionBySchemaIdAndName()
        {
            // Schema id 1 is dbo, so the id and name overloads must return the same four tables,
            // while id 2 matches none.
            Assert.Equal(new[] { "Customer", "Order", "OrderLine", "Product" }, Names(_factory.RetrieveTableCollection(1), "name"));
            Assert.Empty(_factory.RetrieveTableCollection(2).Rows);
            Assert.Equal(new[] { "Customer", "Order", "OrderLine", "Product" }, Names(_factory.RetrieveTableCollection("dbo"), "name"));
        }

        [Fact]
        public void RetrieveViewCollections()
        {
            Assert.Equal(new[] { "CustomerOrders" }, Names(_factory.RetrieveViewCollection(), "name"));
            Assert.Equal(new[] { "CustomerOrders" }, Names(_factory.RetrieveViewCollection(1), "name"));
            Assert.Equal(new[] { "CustomerOrders" }, Names(_factory.RetrieveViewCollection("dbo"), "name"));
            // An unknown schema name gives an empty table.
            Assert.Empty(_factory.RetrieveViewCollection("sales").Rows);
        }

        [Fact]
        public void RetrieveColumnNameByOrder()
        {
            int id = StandInFixture.ObjectId("OrderLine");

            // The second argument picks the column by position; the test expects 1 to give OrderId
            // and 3 to give ProductCode.
            Assert.Equal("OrderId", _factory.RetrieveColumnName(id, 1));
            Assert.Equal("ProductCode", _factory.RetrieveColumnName(id, 3));
        }

        #endregion
    }
}
