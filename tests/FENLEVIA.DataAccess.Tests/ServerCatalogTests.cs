/*
 * Checks the server-level listings of DataFactory: the databases reachable through
 * StandInFixture.MasterConnectionString, which names no Initial Catalog, and the schemas of the
 * sample database. The fixture is kept so each test can build its factory from whichever
 * connection string it needs.
 */
using System.Data;
using Xunit;

namespace FENLEVIA.DataAccess.Tests
{
    /// <summary>
    /// The server's databases and the database's schemas
    /// </summary>
    [Collection("StandIn")]
    public class ServerCatalogTests
    {
        #region Member Variables

        private readonly StandInFixture _fixture;

        #endregion

        #region Constructors

        public ServerCatalogTests(StandInFixture fixture)
        {
            _fixture = fixture;
        }

        #endregion

        #region Tests

        [Fact]
        public void RetrieveDatabasesListsUserDatabasesOnly()
        {
            DataTable databases = new DataFactory(_fixture.MasterConnectionString).RetrieveDatabases();

            // Exactly one row means RetrieveDatabases must leave out every database but sample.
            Assert.Single(databases.Rows);
            Assert.Equal("sample", databases.Rows[0]["name"]);
        }

        [Fact]
        public void RetrieveSchemaCollectionListsDbo()
        {
            DataTable schemas = new DataFactory(ConnectionStrings.ConnectionString).RetrieveSchemaCollection();

            Assert.Single(schemas.Rows);
            Assert.Equal("dbo", schemas.Rows[0]["name"]);
            // dbo must carry schema_id 1, the id the schema-id tests here and in
            // ObjectMetadataTests rely on.
            Assert.Equal(1, schemas.Rows[0]["schema_id"]);
        }

        [Fact]
        public void RetrieveSchemaCollectionById()
        {
            DataTable schemas = new DataFactory(ConnectionStrings.ConnectionString).RetrieveSchemaCollection(1);

            Assert.Equal("dbo", schemas.Rows[0]["name"]);
            // An id with no schema yields no rows.
            Assert.Empty(new DataFactory(ConnectionStrings.ConnectionString).RetrieveSchemaCollection(2).Rows);
        }

        #endregion
    }
}
