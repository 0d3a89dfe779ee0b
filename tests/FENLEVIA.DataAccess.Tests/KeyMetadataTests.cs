/*
 * Checks the key metadata that DataFactory reads for tables of the test database. Each test looks
 * up a table's object id through StandInFixture.ObjectId, calls one Retrieve method with it, and
 * checks the column ordinals and flags in the returned DataTable, then checks that a table without
 * that kind of key gives no rows or a count of zero. The class belongs to the "StandIn" xUnit
 * collection, so its tests never run in parallel with the other classes of that collection.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace FENLEVIA.DataAccess.Tests
{
    /// <summary>
    /// Primary and unique keys, unique indexes, identities and the foreign keys between tables
    /// </summary>
    [Collection("StandIn")]
    public class KeyMetadataTests
    {
        #region Member Variables

        /// <summary>
        /// Made once per test, since xUnit builds a new instance of the class for each test.
        /// </summary>
        private readonly DataFactory _factory;

        #endregion

        #region Constructors

        public KeyMetadataTests(StandInFixture fixture)
        {
            _factory = new DataFactory(ConnectionStrings.ConnectionString);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Unboxes each row's value as int, so a column that arrives as DBNull, short or long
        /// throws InvalidCastException instead of failing an assertion.
        /// </summary>
        private static int[] Column(DataTable table, string column)
        {
            return table.Rows.Cast<DataRow>().Select(r => (int)r[column]).ToArray();
        }

        #endregion

        #region Tests

        [Fact]
        public void RetrievePrimaryKeyGivesItsColumns()
        {
            DataTable key = _factory.RetrievePrimaryKey(StandInFixture.ObjectId("OrderLine"));

            // Sorted first because the assertion is about which columns make up the composite key,
            // not the order of the rows.
            Assert.Equal(new[] { 1, 2 }, Column(key, "colid").OrderBy(c => c));
            Assert.All(key.Rows.Cast<DataRow>(), r => Assert.True((bool)r["is_primary_key"]));
            Assert.Equal(new[] { 1 }, Column(_factory.RetrievePrimaryKey(StandInFixture.ObjectId("Customer")), "colid"));
        }

        [Fact]
        public void RetrieveUniqueKeyGivesTheConstraintColumn()
        {
            DataTable key = _factory.RetrieveUniqueKey(StandInFixture.ObjectId("Customer"));

            Assert.Equal(new[] { 3 }, Column(key, "colid"));
            Assert.True((bool)key.Rows[0]["is_unique_constraint"]);
            Assert.Empty(_factory.RetrieveUniqueKey(StandInFixture.ObjectId("Product")).Rows);
        }

        [Fact]
        public void RetrieveUniqueIndexGivesTheIndexColumn()
        {
            DataTable index = _factory.RetrieveUniqueIndex(StandInFixture.ObjectId("Product"));

            Assert.Equal("IX_Product_Title", index.Rows[0]["name"]);
            Assert.Equal(new[] { 2 }, Column(index, "colid"));
            Assert.Empty(_factory.RetrieveUniqueIndex(StandInFixture.ObjectId("Customer")).Rows);
        }

        [Fact]
        public void RetrieveIdentityGivesTheIdentityColumn()
        {
            DataTable identity = _factory.RetrieveIdentity(StandInFixture.ObjectId("Customer"));

            Assert.Equal("CustomerId", identity.Rows[0]["name"]);
            Assert.Equal(1, identity.Rows[0]["column_id"]);
            Assert.Empty(_factory.RetrieveIdentity(StandInFixture.ObjectId("OrderLine")).Rows);
        }

        [Fact]
        public void RetrieveParentKeysAndCount()
        {
            int orderLine = StandInFixture.ObjectId("OrderLine");
            // Sorted by fkey so that keys[0] is the key on column 1 (to Order) and keys[1] the key
            // on column 3 (to Product).
            DataRow[] keys = _factory.RetrieveParentKeys(orderLine).Rows.Cast<DataRow>().OrderBy(r => (int)r["fkey"]).ToArray();

            Assert.Equal(2, keys.Length);
            // The boxed values are compared with Equals, so each cell must come back as an int: a
            // long or short 1 would not equal the int 1.
            Assert.Equal(new object[] { orderLine, StandInFixture.ObjectId("Order"), 1, 1 }, new[] { keys[0]["fkeyid"], keys[0]["rkeyid"], keys[0]["fkey"], keys[0]["rkey"] });
            Assert.Equal(new object[] { orderLine, StandInFixture.ObjectId("Product"), 3, 1 }, new[] { keys[1]["fkeyid"], keys[1]["rkeyid"], keys[1]["fkey"], keys[1]["rkey"] });
            Assert.Equal(2, _factory.RetrieveParentKeyCount(orderLine));
            Assert.Equal(0, _factory.RetrieveParentKeyCount(StandInFixture.ObjectId("Customer")));
        }

        [Fact]
        public void RetrieveChildKeysAndCount()
        {
            int customer = StandInFixture.ObjectId("Customer");
            DataTable keys = _factory.RetrieveChildKeys(customer);

            Assert.Single(keys.Rows);
            Assert.Equal(StandInFixture.ObjectId("Order"), keys.Rows[0]["fkeyid"]);
            Assert.Equal(2, keys.Rows[0]["fkey"]);
            Assert.Equal(1, keys.Rows[0]["rkey"]);
            Assert.Equal(1, _factory.RetrieveChildKeyCount(customer));
            Assert.Equal(0, _factory.RetrieveChildKeyCount(StandInFixture.ObjectId("OrderLine")));
        }

        #endregion
    }
}
