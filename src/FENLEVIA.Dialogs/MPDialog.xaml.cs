/*
 * A three-step wizard window: connect to a data source, pick a starting table, then configure how
 * that table is displayed. Assigning Navigation swaps the screen hosted in _backBone, and Next and
 * Previous move it one enum value up or down. Each Show method sets which of the four buttons are
 * active, and the screens raise events that turn Next or Finish on and off. Screens are created
 * lazily and reused, so entered values survive going back. A screen is rebuilt only when the
 * connection string or the chosen table changes. Results are copied into fields on Finish and read
 * back through the read-only properties.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Data;
using FENLEVIA.DataAccess;

namespace FENLEVIA.Dialogs
{
	/// <summary>
	/// Interaction logic for MPDialog.xaml
	/// </summary>
	public partial class MPDialog : System.Windows.Window
	{
        protected string _title;
        protected string _subTitle;
        protected WizardNavigation _nav;
        protected bool _connectionStringWorks;
        protected string _serverName;
        protected string _databaseName;
        protected int _tableCount;
        protected bool _wasCancelled;

        /// <summary>
        /// Created by ShowConnectionScreen and kept for the dialog's life. The other screens, and
        /// derived dialogs, read its connection string and server name.
        /// </summary>
        protected ServerConnectionScreen _connectionScreen;
        StartPointSelectionScreen _startPointSelectScreen;
        PrimaryConfigurationTwoScreen _primaryConfigTwoScreen;

        TableInfo _tableInfo;
        CompactDisplayInfo _compactInfo;
        bool _excludeEmptyTables;

        /// <summary>
        /// Starts at int.MinValue so the first comparison in ShowStartPointConfigurationScreen
        /// differs from a real object id and the configuration screen is set up for that id.
        /// </summary>
        private int _primaryObjectId = int.MinValue;

        Brush _primaryBasicColour;
        Brush _primaryOverColour;
        Brush _primaryTextColour;

        Brush _parentBasicColour;
        Brush _parentOverColour;
        Brush _parentTextColour;

        Brush _childBasicColour;
        Brush _childOverColour;
        Brush _childTextColour;

        bool _hasRecordCount;

        public bool WasCancelled
        {
            get
            {
                return this._wasCancelled;
            }
        }

        public int TableCount
        {
            get
            {
                return this._tableCount;
            }
        }

        public string ServerName
        {
            get
            {
                return this._serverName;
            }
        }

        public string DatabaseName
        {
            get
            {
                return this._databaseName;
            }
        }

        /// <summary>
        /// The setter always re-shows the screen for the value it is given, even if the value is
        /// unchanged, and it simply stores values outside the three cases. The Show methods may
        /// assign Navigation again to fall back to an earlier screen.
        /// </summary>
        public WizardNavigation Navigation
        {
            get
            {
                return this._nav;
            }
            set
            {
                _nav = value;
                switch (_nav)
                {
                    case WizardNavigation.ConnectToDatabase:
                        this.ShowConnectionScreen();
                        break;
                    case WizardNavigation.SelectStartingPoint:
                        this.ShowStartPointSelectionScreen();
                        break;
                    case WizardNavigation.ConfigureStartPoint2:
                        this.ShowStartPointConfigurationScreen();
                        break;
                }
            }
        }

        public string TitleText
        {
            get
            {
                return this._title;
            }
            set
            {
                this._title = value;
                this._backBone._title.Content = _title;
            }
        }

        public string SubTitleText
        {
            get
            {
                return this._subTitle;
            }
            set
            {
                this._subTitle = value;
                this._backBone._subTitle.Content = value;
            }
        }

        public Brush PrimaryBasic
        {
            get
            {
                return this._primaryBasicColour;
            }
        }

        public Brush PrimaryHighlight
        {
            get
            {
                return this._primaryOverColour;
            }
        }

        public Brush PrimaryText
        {
            get
            {
                return this._primaryTextColour;
            }
        }

        public Brush ParentBasic
        {
            get
            {
                return this._parentBasicColour;
            }
        }

        public Brush ParentHighlight
        {
            get
            {
                return this._parentOverColour;
            }
        }

        public Brush ParentText
        {
            get
            {
                return this._parentTextColour;
            }
        }

        public Brush ChildBasic
        {
            get
            {
                return this._childBasicColour;
            }
        }

        public Brush ChildHighlight
        {
            get
            {
                return this._childOverColour;
            }
        }

        public Brush ChildText
        {
            get
            {
                return this._childTextColour;
            }
        }

        public CompactDisplayInfo ShortDisplay
        {
            get
            {
                return this._compactInfo;
            }
        }

        public TableInfo TableInformation
        {
            get
            {
                return this._tableInfo;
            }
        }

        public int PrimaryObjectId
        {
            get
            {
                return this._primaryObjectId;
            }
        }

        public bool ExcludeEmptyTables
        {
            get
            {
                return this._excludeEmptyTables;
            }
        }

        public bool HasRecordCount
        {
            get
            {
                return this._hasRecordCount;
            }
        }

        public MPDialog()
        {
            
            
            InitializeComponent();
            this._backBone._okButton.MouseDown += new MouseButtonEventHandler(this._finish_Click);
            this._backBone._okButton.ToolTip = "Finish";
            this._backBone._previousButton.MouseDown += new MouseButtonEventHandler(this._previous_Click);
            this._backBone._previousButton.ToolTip="Previous";
            this._backBone._nextButton.MouseDown += new MouseButtonEventHandler(this._next_Click);
            this._backBone._nextButton.ToolTip="Next";
            this._backBone._deleteButton.MouseDown += new MouseButtonEventHandler(this._cancel_Click);
            this._backBone._deleteButton.ToolTip = "Cancel";
            
            // Assigns the field's default value to itself only to run the setter, which displays
            // the initial screen. For derived dialogs this runs before their own constructor body.
            this.Navigation = this._nav;

            this.Loaded += new RoutedEventHandler(MPDialog_Loaded);
        }

        void MPDialog_Loaded(object sender, RoutedEventArgs e)
        {
            this.Activate();
        }

        /// <summary>
        /// Handler for the configuration screen's event. Finish stays off until a display column is
        /// chosen, and the tooltip explains why.
        /// </summary>
        void _primaryConfigTwoScreen_DeactivateFinish()
        {
            this._backBone._okButton.IsActive = false;
            this._backBone._okButton.ToolTip = "Select a display column to activate";
        }

        void _primaryConfigTwoScreen_ActivateFinish()
        {
            this._backBone._okButton.IsActive = true;
            this._backBone._okButton.ToolTip = "Finish";
        }

        void _startPointSelectScreen_DeactivateNext()
        {
            this._backBone._nextButton.IsActive = false;
            this._backBone._nextButton.ToolTip = "Select a table to use as a starting point to activate";
        }

        void _startPointSelectScreen_ActivateNext()
        {
            this._backBone._nextButton.IsActive = true;
            this._backBone._nextButton.ToolTip = "Next";
        }

        /// <summary>
        /// Double-clicking a table row advances the wizard like Next. The exact-type comparison
        /// means only clicks whose original source is a TextBlock count, not list padding or
        /// subclasses of TextBlock.
        /// </summary>
        void _listView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource.GetType() != typeof(TextBlock))
            {
                return;
            }
            else
            {
                // Adding 1 moves to the next enum value, so the wizard order follows the numeric
                // order of WizardNavigation.
                this.Navigation = this.Navigation + 1;
            }
        }

        protected virtual void _cancel_Click(object sender, MouseButtonEventArgs e)
        {
            if (this._backBone._deleteButton.IsActive == true)
            {
                this._wasCancelled = true;
                this.Close();
            }
        }

        void _next_Click(object sender, MouseButtonEventArgs e)
        {
            // Each button handler checks IsActive first because the MouseDown handler runs even
            // when the button is shown as inactive.
            if (this._backBone._nextButton.IsActive == true)
            {
                this.Navigation = this.Navigation + 1;
            }
        }

        void _previous_Click(object sender, MouseButtonEventArgs e)
        {
             if (this._backBone._previousButton.IsActive == true)
            {
                this.Navigation = this.Navigation - 1;
            }
        }

        /// <summary>
        /// Copies the display choices out of the configuration screen before closing, so the colour
        /// and display properties stay readable after the window is gone. This depends on
        /// _primaryConfigTwoScreen existing. Only ShowStartPointConfigurationScreen and its
        /// ActivateFinish handler turn Finish on, and that screen is created there.
        /// </summary>
        protected virtual void _finish_Click(object sender, MouseButtonEventArgs e)
        {
            if (this._backBone._okButton.IsActive == true)
            {
                this._backBone._okButton.Cursor = Cursors.Arrow;
                this._primaryBasicColour = this._primaryConfigTwoScreen.PrimaryBasic;
                this._primaryOverColour = this._primaryConfigTwoScreen.PrimaryHighlight;
                this._primaryTextColour = this._primaryConfigTwoScreen.PrimaryText;

                this._parentBasicColour = this._primaryConfigTwoScreen.ParentBasic;
                this._parentOverColour = this._primaryConfigTwoScreen.ParentHighlight;
                this._parentTextColour = this._primaryConfigTwoScreen.ParentText;

                this._childBasicColour = this._primaryConfigTwoScreen.ChildBasic;
                this._childOverColour = this._primaryConfigTwoScreen.ChildHighlight;
                this._childTextColour = this._primaryConfigTwoScreen.ChildText;

                this._excludeEmptyTables = this._primaryConfigTwoScreen.ExcludeEmptyTables;
                this._compactInfo = this._primaryConfigTwoScreen.DisplayInfo;
                this.Close();
            }
        }

        /// <summary>
        /// Proves the connection works by listing databases, without needing a specific database.
        /// Any exception, whatever its cause, becomes false, and only a completed retrieval gives
        /// true.
        /// </summary>
        protected bool TestConnection()
        {
            bool result;

            DataFactory oSql = new DataFactory(this._connectionScreen.ConnectionString);
            try
            {
                DataTable oDataTable = oSql.RetrieveDatabases();
                oDataTable.Dispose();
                result = true;
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// With true, it lists tables instead, which requires the database named in the connection
        /// string to be reachable; with false, it falls back to the database-list test.
        /// </summary>
        protected bool TestConnection(bool withDatabase)
        {
            if (withDatabase == false)
            {
                return this.TestConnection();
            }

            bool result;

            DataFactory oSql = new DataFactory(this._connectionScreen.ConnectionString);
            try
            {
                DataTable oDataTable = oSql.RetrieveTableCollection();
                oDataTable.Dispose();
                result = true;
            }
            catch
            {
                result = false;
            }
            return result;
        }

        void ShowConnectionScreen()
        {
            Mouse.OverrideCursor = Cursors.AppStarting;
            if (this._connectionScreen == null)
            {
                this._connectionScreen = new ServerConnectionScreen();
            }
            // On the first screen only Next and Cancel are usable; Finish stays off until later
            // steps enable it.
            this._backBone._deleteButton.IsActive = true;
            this._backBone._okButton.IsActive = false;
            this._backBone._nextButton.IsActive = true;
            this._backBone._previousButton.IsActive = false;
            this._backBone.RemoveMainControls();
            this._backBone.PlaceMainUI(this._connectionScreen);
            this.TitleText = "Connecting to data source";
            this.SubTitleText = "Please provide the credentials to connect to the data source.";
            Mouse.OverrideCursor = null;
        }

        void ShowStartPointSelectionScreen()
        {
            System.Windows.Input.Mouse.OverrideCursor = Cursors.AppStarting;
            // Entering the table screen tests the connection first. Both a false result and an
            // exception show the same message and go back to the connection screen, which re-runs
            // ShowConnectionScreen.
            try
            {
                this._connectionStringWorks = this.TestConnection();
                if (this._connectionStringWorks == false)
                {
                    System.Windows.MessageBox.Show("Cannot connect to the database with the supplied credentials. Please contact your Administrator.", "Incorrect Credentials", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    this.Navigation = WizardNavigation.ConnectToDatabase;
                    return;
                }
                else
                {
                    ConnectionStrings.IsConnected = true;
                }
            }
            catch
            {
                System.Windows.MessageBox.Show("Cannot connect to the database with the supplied credentials. Please contact your Administrator.", "Incorrect Credentials", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                this.Navigation = WizardNavigation.ConnectToDatabase;
                return;
            }
            this._serverName = this._connectionScreen.ServerName;
            // If the connection string differs from the published one, the new string is published
            // and the old table list is dropped, so tables from the previous source are not
            // reused.
            if (this._connectionScreen.ConnectionString != ConnectionStrings.ConnectionString)
            {
                ConnectionStrings.ConnectionString = this._connectionScreen.ConnectionString;
                this._startPointSelectScreen = null;
            }

            if (this._startPointSelectScreen == null)
            {
                // Event subscriptions happen only when the screen is created, so a reused screen
                // is never subscribed twice.
                this._startPointSelectScreen = new StartPointSelectionScreen();
                this._startPointSelectScreen._tableListView.MouseDoubleClick += new MouseButtonEventHandler(this._listView_MouseDoubleClick);
                this._startPointSelectScreen.ActivateNext += new StartPointSelectionScreen.ActivateNextHandler(this._startPointSelectScreen_ActivateNext);
                this._startPointSelectScreen.DeactivateNext += new StartPointSelectionScreen.DeactivateNextHandler(this._startPointSelectScreen_DeactivateNext);
            }
            this._backBone._deleteButton.IsActive = true;
            this._backBone._okButton.IsActive = false;
            // Next starts off; the screen's ActivateNext event turns it on once a table is
            // selected.
            this._backBone._nextButton.IsActive = false;
            this._backBone._previousButton.IsActive = true;
            this._backBone.RemoveMainControls();
            this._backBone.PlaceMainUI(this._startPointSelectScreen);
            this.TitleText = "Selecting a starting point";
            this.SubTitleText = "Please select one table as the starting point of your discovery to enable continue.";
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        void ShowStartPointConfigurationScreen()
        {
            Mouse.OverrideCursor = Cursors.AppStarting;
            //make a run to grab the proper starting point we need

            this._hasRecordCount = this._startPointSelectScreen.HasRecordCounts;

            // The table list and record-count flag come from the selection screen's cache, so this
            // step needs that screen to exist. It runs only by moving on from the selection
            // screen.
            this._tableInfo = this._startPointSelectScreen.Cache;
            // Choosing a different table discards the configuration screen so its column choices
            // reset. Returning with the same table keeps them.
            if (this._primaryObjectId != this._startPointSelectScreen.PrimaryObjectId)
            {
                this._primaryObjectId = this._startPointSelectScreen.PrimaryObjectId;
                this._primaryConfigTwoScreen = null;
            }

            if (this._primaryConfigTwoScreen == null)
            {
                this._primaryConfigTwoScreen = new PrimaryConfigurationTwoScreen();
                this._primaryConfigTwoScreen.ActivateFinish += new PrimaryConfigurationTwoScreen.ActivateFinishHandler(this._primaryConfigTwoScreen_ActivateFinish);
                this._primaryConfigTwoScreen.DeactivateFinish += new PrimaryConfigurationTwoScreen.DeactivateFinishHandler(this._primaryConfigTwoScreen_DeactivateFinish);
            }
            this._databaseName = this._startPointSelectScreen.DatabaseName;

            // Scans for the entry whose ObjectId matches the chosen table and handles only the
            // first match. If none matches, the screen is not swapped and only the cursor is
            // reset.
            for (int i = 0; i < this._tableInfo.Count; i ++)
            {
                if (this._tableInfo[i].ObjectId == this._primaryObjectId)
                {
                    // Counts the starting table itself along with its related tables; for example,
                    // 3 related tables gives 4.
                    this._tableCount = this._tableInfo[i].RelatedTableCount + 1;

                    FENLEVIA.DataAccess.DataFactory oSql = new FENLEVIA.DataAccess.DataFactory(ConnectionStrings.ConnectionString);
                    DataTable oDataTable = new DataTable();
                    try
                    {
                        oDataTable = oSql.RetrieveUserTable(this._tableInfo[i].QualifiedName, this._tableInfo[i].TableName, 1);

                        // With no rows returned, a blank row from the same DataTable is passed, so
                        // the screen still gets a DataRow carrying the table's columns.
                        this._primaryConfigTwoScreen.Cache = oDataTable.Rows.Count > 0 ? oDataTable.Rows[0] : oDataTable.NewRow();

                        this._backBone._deleteButton.IsActive = true;
                        // A reused configuration screen may already have a column selected, in
                        // which case Finish is usable immediately.
                        if (this._primaryConfigTwoScreen._listView.SelectedItems.Count > 0)
                        {
                            this._backBone._okButton.IsActive = true;
                        }
                        else
                        {
                            this._backBone._okButton.IsActive = false;
                        }
                        this._backBone._nextButton.IsActive = false;
                        this._backBone._previousButton.IsActive = true;
                        this._backBone.RemoveMainControls();
                        this._backBone.PlaceMainUI(this._primaryConfigTwoScreen);
                        this.TitleText = "Configuring starting point display";
                        this.SubTitleText = "Please specify the starting point's behavior. Select a column to enable continue.";
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("SQL Server reported the following exception:" + "\r" + ex.Message, "An exception had occurred", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                        // Any failure reading the table returns the wizard to table selection.
                        this.Navigation = WizardNavigation.SelectStartingPoint;
                    }
                    break;
                }
            }
            Mouse.OverrideCursor = null;
        }

	}
}
