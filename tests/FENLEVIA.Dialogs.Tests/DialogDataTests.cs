/*
 * Checks two dialog data classes against the sample database: TableInfo, which lists tables for
 * the New wizard, and CompactDisplayInfo, which turns one row into column entries for a card. The
 * constructor reads the first Customer row with a cap of 1 for each test, and the card tests feed
 * it into Cache. The last test round-trips a CompactDisplayInfo through BinaryFormatter, which
 * needs the class and its items to be serializable.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using FENLEVIA.DataAccess;
using FENLEVIA.DataAccess.Tests;
using Xunit;

namespace FENLEVIA.Dialogs.Tests
{
    /// <summary>
    /// The starting-point list of the New wizard and the display columns of a card
    /// </summary>
    [Collection("StandIn")]
    public class DialogDataTests
    {
        #region Member Variables

        private readonly DataRow _firstCustomer;

        #endregion

        #region Constructors

        public DialogDataTests(StandInFixture fixture)
        {
            DataFactory factory = new DataFactory(ConnectionStrings.ConnectionString);
            // With the cap of 1, Rows[0] is the Ada row the other asserts expect.
            _firstCustomer = factory.RetrieveUserTable("[dbo].[Customer]", "Customer", 1).Rows[0];
        }

        #endregion

        #region Tests

        [Fact]
        public void TableInfoListsTheTablesOfTheChosenDatabase()
        {
            TableInfo tables = new TableInfo(false);

            // The names are bracketed schema and table, in the same order and with the same
            // related counts as RetrieveTableCollection.
            Assert.Equal(new[] { "[dbo].[Customer]", "[dbo].[Order]", "[dbo].[OrderLine]", "[dbo].[Product]" }, tables.Select(t => t.QualifiedName));
            Assert.Equal(new[] { 1, 2, 2, 1 }, tables.Select(t => t.RelatedTableCount));
            Assert.Equal(StandInFixture.ObjectId("Order"), tables[1].ObjectId);
            // Passing true yields no entries for this database.
            Assert.Empty(new TableInfo(true));
        }

        [Fact]
        public void CompactDisplayInfoListsEachColumnOnceWithItsValue()
        {
            CompactDisplayInfo info = new CompactDisplayInfo();
            info.Cache = _firstCustomer;
            // Setting Cache again with the same row must replace the entries, not add to them, or
            // the six columns below would appear twice.
            info.Cache = _firstCustomer;

            Assert.Equal(new[] { "CustomerId", "Name", "Email", "IsActive", "Joined", "Token" }, info.Select(d => d.ColumnName));
            // Ordinal counts from 0 in column order.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, info.Select(d => d.Ordinal));
            Assert.Equal("Ada", info[1].ColumnValue);
        }

        [Fact]
        public void CompactDisplayInfoKeepsTheSelectedColumnsThroughASavedWorkArea()
        {
            CompactDisplayInfo info = new CompactDisplayInfo();
            info.Cache = _firstCustomer;
            // Marks the Name entry so the test can check the flag outlives serialization.
            info[1].IsSelected = true;

            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, info);
            // The stream is rewound so deserialization reads from the start.
            stream.Position = 0;
            CompactDisplayInfo restored = (CompactDisplayInfo)new BinaryFormatter().Deserialize(stream);

            // Only the selected flag set above survives, and every value comes back unchanged.
            Assert.Equal(new[] { "Name" }, restored.Where(d => d.IsSelected).Select(d => d.ColumnName));
            Assert.Equal(info.Select(d => d.ColumnValue), restored.Select(d => d.ColumnValue));
        }

        #endregion
    }
}
