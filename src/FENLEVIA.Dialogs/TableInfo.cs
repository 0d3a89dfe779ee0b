#region Using Directives

using System;
using System.Collections.ObjectModel;
using System.Data;
using FENLEVIA.DataAccess;

#endregion

namespace FENLEVIA.Dialogs
{
    /// <summary>
    /// The user tables of the current database (ConnectionStrings.ConnectionString)
    /// </summary>
    public class TableInfo : ObservableCollection<TableDetail>
    {
        #region Constructors

        /// <summary>
        /// Makes an empty collection, or one that holds the tables of the current database
        /// </summary>
        /// <param name="empty">true for an empty collection</param>
        public TableInfo(bool empty) : base()
        {
            // An empty collection touches no database, so it can be made before a connection
            // exists.
            if (empty)
            {
                return;
            }

            // The tables come from whatever ConnectionStrings.ConnectionString points to when this
            // runs, so that string must already name the database.
            DataFactory oSql = new DataFactory(ConnectionStrings.ConnectionString);
            DataTable oDataTable = oSql.RetrieveTableCollection();
            for (int i = 0; i < oDataTable.Rows.Count; i++)
            {
                DataRow row = oDataTable.Rows[i];
                // The query must return these five columns. Convert.ToInt32 throws on a DBNull id
                // or count.
                this.Add(new TableDetail(row["SchemaName"].ToString(), row["TableName"].ToString(),
                                         Convert.ToInt32(row["Id"]), Convert.ToInt32(row["RowCount"]),
                                         Convert.ToInt32(row["RelatedCount"])));
            }
            oDataTable.Dispose();
        }

        #endregion
    }

    /// <summary>
    /// One user table: its names, its object id, its record count and how many tables it is related to
    /// </summary>
    public class TableDetail
    {
        #region Fields

        private string _schemaName;
        private string _tableName;
        private int _objectId;
        private int _rowCount;
        private int _relatedTableCount;
        private bool _hasRows;

        #endregion

        #region Constructors

        public TableDetail(string schemaName, string tableName, int objectId, int rowCount, int relatedTableCount)
        {
            this._schemaName = schemaName;
            this._tableName = tableName;
            this._objectId = objectId;
            this._rowCount = rowCount;
            this._relatedTableCount = relatedTableCount;
            // HasRows starts from the catalog's count and is overwritten when the records are
            // counted.
            this._hasRows = rowCount > 0;
        }

        #endregion

        #region Properties

        public string SchemaName
        {
            get { return this._schemaName; }
        }

        public string TableName
        {
            get { return this._tableName; }
        }

        /// <summary>
        /// The table as [schema].[table]
        /// </summary>
        public string QualifiedName
        {
            // Each "]" is doubled so that a name cannot end its bracket. For example, schema dbo
            // and table a]b give [dbo].[a]]b].
            get { return "[" + this._schemaName.Replace("]", "]]") + "].[" + this._tableName.Replace("]", "]]") + "]"; }
        }

        public int ObjectId
        {
            get { return this._objectId; }
        }

        /// <summary>
        /// The number of records, when they have been counted
        /// </summary>
        public int RowCount
        {
            get { return this._rowCount; }
            set { this._rowCount = value; }
        }

        /// <summary>
        /// The number of parent and child references of the table
        /// </summary>
        public int RelatedTableCount
        {
            get { return this._relatedTableCount; }
        }

        /// <summary>
        /// True when the table is known to hold records
        /// </summary>
        public bool HasRows
        {
            get { return this._hasRows; }
            set { this._hasRows = value; }
        }

        #endregion
    }
}
