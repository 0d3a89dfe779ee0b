/*
 * Lists the databases of the server in ConnectionStrings.ConnectionString when constructed.
 * Choosing a database rewrites that shared string to use the chosen catalog, then loads the
 * catalog's tables into a TableInfo bound to the list view. Record counts are queried per table
 * only while the count check box is checked, and HasRecordCounts tells whether the current Cache
 * has been counted. Selecting or clearing a table raises ActivateNext or DeactivateNext for the
 * owner.
 */
#region Using Directives

using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FENLEVIA.DataAccess;

#endregion

namespace FENLEVIA.Dialogs
{
    /// <summary>
    /// Interaction logic for StartPointSelectionScreen.xaml: the database and the starting table
    /// (second screen of the New wizard)
    /// </summary>
    public partial class StartPointSelectionScreen : UserControl
    {
        #region Fields

        /// <summary>
        /// Captured once at construction and never overwritten, so every database choice starts
        /// from this string rather than from the shared one the handler rewrites.
        /// </summary>
        private string _serverConnectionString;
        private string _databaseName = string.Empty;
        /// <summary>
        /// Starts empty because TableInfo(true) runs no query, so Cache is never null before a
        /// database is chosen.
        /// </summary>
        private TableInfo _cache = new TableInfo(true);
        /// <summary>
        /// Set only when CountRecords finishes for the current Cache, and cleared on each database
        /// switch and on unchecking the box.
        /// </summary>
        private bool _hasRecordCounts;

        #endregion

        #region Events

        public delegate void ActivateNextHandler();
        /// <summary>
        /// Raised when a table is selected
        /// </summary>
        public event ActivateNextHandler ActivateNext;
        public delegate void DeactivateNextHandler();
        /// <summary>
        /// Raised when no table is selected any more
        /// </summary>
        public event DeactivateNextHandler DeactivateNext;

        #endregion

        #region Properties

        /// <summary>
        /// The tables of the chosen database
        /// </summary>
        public TableInfo Cache
        {
            get { return this._cache; }
        }

        /// <summary>
        /// The object id of the selected table; int.MinValue when none is selected
        /// </summary>
        public int PrimaryObjectId
        {
            get
            {
                // The list view is bound to Cache, whose items are TableDetail objects; no
                // selection gives null here.
                TableDetail detail = this._tableListView.SelectedItem as TableDetail;
                if (detail == null)
                {
                    // int.MinValue is the no-selection sentinel, so callers must test for it
                    // before using the id.
                    return int.MinValue;
                }
                return detail.ObjectId;
            }
        }

        /// <summary>
        /// The chosen database
        /// </summary>
        public string DatabaseName
        {
            get { return this._databaseName; }
        }

        /// <summary>
        /// True when the records of the tables in Cache have been counted (HasRows is then known)
        /// </summary>
        public bool HasRecordCounts
        {
            get { return this._hasRecordCounts; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Lists the databases of the server that ConnectionStrings.ConnectionString connects to
        /// </summary>
        public StartPointSelectionScreen()
        {
            InitializeComponent();
            // Kept as a separate copy because the selection handler later overwrites the shared
            // connection string with a database-specific one.
            this._serverConnectionString = ConnectionStrings.ConnectionString;

            DataFactory oSql = new DataFactory(this._serverConnectionString);
            // Exceptions from this query are not caught here, so they leave the constructor.
            DataTable oDataTable = oSql.RetrieveDatabases();
            for (int i = 0; i < oDataTable.Rows.Count; i++)
            {
                this._databaseComboBox.Items.Add(oDataTable.Rows[i]["name"].ToString());
            }
            // The database names were copied into the combo box as strings, so the table is no
            // longer needed.
            oDataTable.Dispose();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Counts the records of every table of Cache
        /// </summary>
        private void CountRecords()
        {
            // Uses the shared connection string, which the selection handler has already pointed
            // at the chosen database.
            DataFactory oSql = new DataFactory(ConnectionStrings.ConnectionString);
            for (int i = 0; i < this._cache.Count; i++)
            {
                // One count query per table. If a query throws, the loop stops part way and the
                // flag below stays false.
                this._cache[i].RowCount = oSql.RetrieveUserTableCount(this._cache[i].QualifiedName);
                // Recomputed here because TableDetail sets HasRows on its own only from the count
                // given to its constructor.
                this._cache[i].HasRows = this._cache[i].RowCount > 0;
            }
            this._hasRecordCounts = true;
            // TableDetail raises no change notifications, so the view must be refreshed to show
            // the new counts.
            this._tableListView.Items.Refresh();
        }

        #endregion

        #region Event Handlers

        private void _databaseComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Detached first, so a failure below leaves the list empty rather than showing the
                // previous database's tables.
                this._tableListView.ItemsSource = null;
                // Built from the server string captured at construction. For example, choosing
                // database B after A gives a string whose Initial Catalog is B alone.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(this._serverConnectionString);
                builder.InitialCatalog = this._databaseComboBox.SelectedItem.ToString();
                // Must come before the TableInfo construction below, which reads the shared
                // connection string to find its tables.
                ConnectionStrings.ConnectionString = builder.ConnectionString;
                this._databaseName = builder.InitialCatalog;

                // Reset before loading, so a failed load or count cannot leave the flag set from
                // the previous database.
                this._hasRecordCounts = false;
                this._cache = new TableInfo(false);
                // Counts only when the box is already checked; checking it later runs the count
                // through the Checked handler instead.
                if (this._recordCountCheckBox.IsChecked == true)
                {
                    this.CountRecords();
                }
                this._tableListView.ItemsSource = this._cache;
            }
            catch (Exception ex)
            {
                MessageBox.Show("SQL Server reported the following exception:" + "\r" + ex.Message, "An exception had occurred", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            Mouse.OverrideCursor = null;
        }

        private void _recordCountCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // An empty name means no database has been loaded yet, so there is nothing to count.
            // The selection handler counts once a database is chosen with the box checked.
            if (this._databaseName.Length == 0)
            {
                return;
            }
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                this.CountRecords();
            }
            catch (Exception ex)
            {
                MessageBox.Show("SQL Server reported the following exception:" + "\r" + ex.Message, "An exception had occurred", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            Mouse.OverrideCursor = null;
        }

        private void _recordCountCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Only the flag is cleared; the RowCount and HasRows values already stored in Cache
            // stay as they are.
            this._hasRecordCounts = false;
        }

        private void _tableListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each selection change raises exactly one of the two events, and none when no handler
            // is attached.
            if (this._tableListView.SelectedItem != null)
            {
                if (this.ActivateNext != null)
                {
                    this.ActivateNext();
                }
            }
            else
            {
                if (this.DeactivateNext != null)
                {
                    this.DeactivateNext();
                }
            }
        }

        #endregion
    }
}
