/*
 * Lays out a tree of table tiles (DataButtonCollection) on the _discoverySpace grid. The tree
 * starts from a primary table and grows one level each time an unplaced tile is double-clicked.
 * Each expanded tile gets a connector row and a data row beneath it in the grid that holds it; the
 * data row is a nested grid with one column per parent reference followed by one column per child
 * reference, counted and read through DataFactory. All attached tiles share _tableCollection,
 * linked by ParentGuid and Level, and ActiveRecordChanged turns a tile's selected row into
 * integrity clauses for the tiles it spawned. Detached copies live in _detachedCollection and are
 * passed out through events, while the full-view, search and display screens open in place and
 * trigger MakeHorizontalConnectors to re-measure the connector bars. Setting PrimaryObjectId
 * starts a layout, ClearWorkArea empties it, and the Reconstitute methods rebuild it from cached
 * tiles.
 */
namespace FENLEVIA.Assembled
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Globalization;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Media;
	using System.Windows.Media.Effects;
	using System.Windows.Input;
	using System.Collections.Generic;
	using Microsoft.Win32;

	using FENLEVIA.Common;
	using FENLEVIA.Common.Connector;
	using FENLEVIA.DataAccess;
	using FENLEVIA.Dialogs;
	using FENLEVIA.Structs;

	/// <summary>
	/// Interaction logic for DiscoverySpace.xaml
	/// </summary>

	public partial class DiscoverySpace : System.Windows.Controls.UserControl
	{

		//Delegates
		public delegate void ResizeHandler(Point p);
		/// <summary>
		/// Raised with a point after a tile is deleted, after a double-click expansion and at the
		/// end of ReconstitutePrimary. The delete path sends x as minus half the removed width, the
		/// other two send plus half of a width. It is invoked directly, so ReconstitutePrimary
		/// needs a subscriber attached; the other two calls sit inside catch blocks.
		/// </summary>
		public event ResizeHandler TheSizeChanged;

		public delegate void DetachHandler(DataButtonCollection button);
		/// <summary>
		/// Receives each detached copy made by the detach button and each tile restored by
		/// ReconstituteDetachedArea, after the tile is in _detachedCollection and its handlers are
		/// wired. It is invoked directly, so a subscriber must be attached before either path runs.
		/// </summary>
		public event DetachHandler DetachThis;

		public delegate void DeleteHandler(DataButtonCollection button);
		/// <summary>
		/// Receives a detached tile after it has left _detachedCollection, from DeleteMe and from
		/// ClearWorkArea; it is invoked directly, so it needs a subscriber whenever detached tiles
		/// can be deleted.
		/// </summary>
		public event DeleteHandler DeleteThis;

		public delegate void DetachedBigScreenHandler();
		/// <summary>
		/// Raised when the full-view or display screen opens on a detached tile, and when any
		/// screen on a detached tile is closed by its Ok or Cancel button; for attached tiles
		/// MakeHorizontalConnectors runs instead.
		/// </summary>
		public event DetachedBigScreenHandler DetachedBigScreen;

		public delegate void StatusBarAdjusterHandler(int ordinal, string value);
		/// <summary>
		/// Called with ordinal 1 and the server name, then ordinal 3 and the database name, after
		/// the connection dialog in the search handler succeeds; exceptions there, including the
		/// one from having no subscriber, are swallowed.
		/// </summary>
		public event StatusBarAdjusterHandler StatusBarAdjuster;

		public delegate void RegistrationHandler();
		/// <summary>
		/// Raised when the registration check fails, either before a search clause is applied or
		/// before a tile at Level 2 or deeper is expanded; exceptions from it, including the one
		/// from having no subscriber, are swallowed.
		/// </summary>
		public event RegistrationHandler ActivateBuy;


		//Constants
		const double _objectWidth = 235;
		/// <summary>
		/// Every tile made here is _objectWidth by _objectHeight, and MakeHorizontalConnectors
		/// removes any connector bar whose computed length is below _objectWidth.
		/// </summary>
		const double _objectHeight = 155;
		const double _gutter = 60;
		const double _verticalDownLength = 20 + 0.175;
		const double _verticalUpLength = 40;
		/// <summary>
		/// Height of the one-row connector grid under an expanded tile, and also the amount
		/// MakeHorizontalConnectors adds back to the bar length and subtracts from the bar's left
		/// margin.
		/// </summary>
		const double _horizontalHeight = 5;
		/// <summary>
		/// Size given to the DisplayConfigurationScreen opened by the expand, search and configure
		/// handlers: 600 wide by 477 high.
		/// </summary>
		const double _bigScreenHeight = 477;
		const double _bigscreenWidth = 600;

		/// <summary>
		/// Subkey under HKEY_LOCAL_MACHINE that CheckRegistrationKey opens; _subSubKey names the
		/// string value read from it.
		/// </summary>
		const string _subKey = "SOFTWARE\\IxreZa\\SQL Scout 2005";
		const string _subSubKey = "RegistrationCode";

		//Members
		private Point _centrePoint;
		/// <summary>
		/// Computed once, after the first CalculateLayout that lays out references, as
		/// (_tableCollection.Count - 1) / 2 * 175: a primary plus four kept references gives 4 / 2
		/// * 175 = 350. If every reference was excluded, the count is 1, the result stays 0, and
		/// the next layout computes it again.
		/// </summary>
		private double _realCenter = 0;
		/// <summary>
		/// When true, CalculateLayout leaves out references to tables whose _tableInfo entry does
		/// not have HasRows set.
		/// </summary>
		private bool _excludeEmptyTables;
		/// <summary>
		/// Tells CalculateInitialLayout whether HasRows in _tableInfo is already filled in. When it
		/// is false and empty tables are excluded, GetQuickRowIndicator probes the tables first.
		/// </summary>
		private bool _hasRecordCount;
		/// <summary>
		/// Bounds the outer loop of MakeHorizontalConnectors. It is incremented by one, not set,
		/// whenever an expanded tile's Level + 1 exceeds it, which tracks the depth because
		/// expansion goes one level at a time. Expanding the primary (Level 0) makes it 1, and then
		/// a level-1 tile makes it 2; ClearWorkArea resets it.
		/// </summary>
		private int _maxLevel = 0;

		/// <summary>
		/// Contains the table mapping information.
		/// </summary>
		private TableInfo _tableInfo = new TableInfo(true);
		/// <summary>
		/// The live list of attached tiles in insertion order, not a copy.
		/// </summary>
		public List<DataButtonCollection> TableCollection
		{
			get { return _tableCollection; }
		}



		/// <summary>
		/// Contains the detached table mapping information.
		/// </summary>
		public List<DataButtonCollection> DetachedCollection
		{
			get { return _detachedCollection; }
		}


		public int DetachedTableCount
		{
			get { return _detachedCollection.Count; }
		}

		public int TableCount
		{
			get { return _tableCollection.Count; }
		}

		public bool HasRecordCount
		{
			get { return _hasRecordCount; }
			set { _hasRecordCount = value; }
		}

		public bool ExcludeEmptyTables
		{
			get { return _excludeEmptyTables; }
			set { _excludeEmptyTables = value; }
		}

		/// <summary>
		/// Column-display selection for the primary tile: MakeDisplayPreferences turns its selected
		/// items into an ordinal list, and the same object is stored on the tile as CompactDisplay.
		/// </summary>
		private CompactDisplayInfo _displayInfo = new CompactDisplayInfo();
		public CompactDisplayInfo DisplayInformation
		{
			get { return _displayInfo; }
			set { _displayInfo = value; }
		}

		/// <summary>
		/// Table list searched by object id when empty tables are excluded, and filled in by
		/// GetQuickRowIndicator; tiles keep no reference to it, so replacing it only affects later
		/// layouts.
		/// </summary>
		public TableInfo TableInformation
		{
			get { return _tableInfo; }
			set { _tableInfo = value; }
		}

		/// <summary>
		/// Tile colours by role: _primary* for the primary tile, _parent* for parent tiles and
		/// _child* for child tiles. Each brush is assigned to a tile when the tile is created, so
		/// setting a new brush here affects only tiles made afterwards.
		/// </summary>
		protected internal Brush _parentBasic = Brushes.Blue;
		public Brush ParentBasic
		{
			get { return _parentBasic; }
			set { _parentBasic = value; }
		}

		protected internal Brush _parentHighlight = Brushes.DarkBlue;
		public Brush ParentHighlight
		{
			get { return _parentHighlight; }
			set { _parentHighlight = value; }
		}

		protected internal Brush _parentText = Brushes.White;
		public Brush ParentText
		{
			get { return _parentText; }
			set { _parentText = value; }
		}

		protected internal Brush _childBasic = Brushes.Green;
		public Brush ChildBasic
		{
			get { return _childBasic; }
			set { _childBasic = value; }
		}

		protected internal Brush _childHighlight = Brushes.DarkGreen;
		public Brush ChildHighlight
		{
			get { return _childHighlight; }
			set { _childHighlight = value; }
		}

		protected internal Brush _childText = Brushes.White;
		public Brush ChildText
		{
			get { return _childText; }
			set { _childText = value; }
		}

		protected internal Brush _primaryBasic = Brushes.DarkMagenta;
		public Brush PrimaryBasic
		{
			get { return _primaryBasic; }
			set { _primaryBasic = value; }
		}

		protected internal Brush _primaryHighlight = Brushes.Black;
		public Brush PrimaryHighlight
		{
			get { return _primaryHighlight; }
			set { _primaryHighlight = value; }
		}

		protected internal Brush _primaryText = Brushes.White;
		public Brush PrimaryText
		{
			get { return _primaryText; }
			set { _primaryText = value; }
		}

		/// <summary>
		/// Every attached tile, the primary first when built by CalculateInitialLayout, then
		/// references in layout order. Level and ParentGuid on the items encode the tree, and the
		/// lookups below scan this list linearly.
		/// </summary>
		protected internal List<DataButtonCollection> _tableCollection = new List<DataButtonCollection>();
		/// <summary>
		/// Detached copies, kept out of the tree list so that tree lookups and level counts ignore
		/// them.
		/// </summary>
		protected internal List<DataButtonCollection> _detachedCollection = new List<DataButtonCollection>();

		public double RealCenter
		{
			get { return _realCenter; }
		}

		protected internal int _primaryObjectId;
		public int PrimaryObjectId
		{
			get { return _primaryObjectId; }
			// Assigning runs CalculateInitialLayout at once, which adds a new primary tile to
			// whatever is already on the surface. ExcludeEmptyTables, HasRecordCount,
			// DisplayInformation and TableInformation therefore have to be set first, and
			// ClearWorkArea is what removes earlier tiles.
			set 
			{ 
				_primaryObjectId = value;
				CalculateInitialLayout();
			}
		}


		/// <summary>
		/// Gives _discoverySpace its single starting row and column, which the primary tile
		/// occupies. CalculateLayout relies on this: a grid with exactly one row is treated as
		/// unprepared and gets its connector and data rows added. With GridUnitType.Auto the
		/// numeric lengths are ignored and the cells size to content.
		/// </summary>
		public DiscoverySpace()
		{
			InitializeComponent();

			// Add row definition to my element
			RowDefinition row = new RowDefinition();
			row.Height = new GridLength(215 + 0.175, GridUnitType.Auto);
			_discoverySpace.RowDefinitions.Add(row);
			ColumnDefinition column = new ColumnDefinition();
			column.Width = new GridLength(295, GridUnitType.Auto);
			_discoverySpace.ColumnDefinitions.Add(column);
		}

		/// <summary>
		/// Builds the primary tile, places it at row 0, column 0 of _discoverySpace, lays out its
		/// references through CalculateLayout, then filters those references on its active row. The
		/// order matters: ActiveRecordChanged only updates tiles already in _tableCollection whose
		/// ParentGuid is this tile, so the references must exist before it runs.
		/// </summary>
		private void CalculateInitialLayout()
		{
			// Row probing is skipped when HasRows is already known, or when empty tables are not
			// being excluded.
			if (_excludeEmptyTables && !_hasRecordCount)
			{
				GetQuickRowIndicator();
			}

			// Set the background colour
			_discoverySpace.Background = Brushes.Gainsboro;

			DataButtonCollection buttonCollection = new DataButtonCollection();
			buttonCollection.Width = _objectWidth;
			buttonCollection.Height = _objectHeight;
			buttonCollection.ButtonKind = DataButtonCollection.ButtonType.Primary;
			
			buttonCollection.BasicBrush = _primaryBasic;
			buttonCollection.MouseOverBrush = _primaryHighlight;
			buttonCollection.TextBrush = _primaryText;
			buttonCollection.UniqueIdentifier = Guid.NewGuid();
			buttonCollection.DisplayPreference = MakeDisplayPreferences(_displayInfo);
			buttonCollection.CompactDisplay = _displayInfo;
			buttonCollection.ToolTip = "Primary table";
			
			// These counts decide how many columns CalculateLayout gives the data grid: one per
			// reference before any exclusion.
			int childCount = GetChildReferenceCount(_primaryObjectId);
			int parentCount = GetParentReferenceCount(_primaryObjectId);
			buttonCollection.ParentCount = parentCount;
			buttonCollection.ChildCount = childCount;
			
			buttonCollection.Left = 0;
			buttonCollection.Top = 0;
			buttonCollection.ZOrder = 0;
			buttonCollection.Level = 0;
			// A tile whose ParentGuid equals its own identifier marks the root; FindChildren and
			// FindChildrenWithChildren rely on this to exclude the primary from its own children.
			buttonCollection.ParentGuid = buttonCollection.UniqueIdentifier;
			// Looks up the table name and then the schema name (two queries) and starts the tile
			// with empty integrity and where clauses.
			buttonCollection.SyncInformation = MakeObjectInfo(_primaryObjectId, String.Empty, String.Empty);

			// Update collection of table references
			_tableCollection.Add(buttonCollection);

			// Add the item to the linked list
			_discoverySpace.Children.Add(buttonCollection);
			
			// Left and Top double as the tile's grid column and row; CalculateLayout later uses
			// Left to put the connector and data grids in the same column.
			Grid.SetColumn(buttonCollection, (int)buttonCollection.Left);
			Grid.SetRow(buttonCollection, (int)buttonCollection.Top);
			
			_discoverySpace.RowDefinitions[(int)buttonCollection.Top].Height = new GridLength(215 + 0.175, GridUnitType.Auto);

			Grid.SetColumnSpan(buttonCollection, 1);
			Grid.SetRowSpan(buttonCollection, 1);
			
			Panel.SetZIndex(buttonCollection, buttonCollection.ZOrder);
			buttonCollection.VerticalAlignment = System.Windows.VerticalAlignment.Top;
			buttonCollection.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;

			CalculateLayout(buttonCollection, _discoverySpace);

			ActiveRecordChanged(buttonCollection);
			// Subscribed after the direct call above, so the initial filtering runs once and each
			// later row change on the primary repeats it.
			buttonCollection.ActiveRecordChanged += new DataButtonCollection.ActiveRecordChangedHandler(ActiveRecordChanged);

			//Hook up events
			buttonCollection._detachButton.MouseDown += new MouseButtonEventHandler(_detachButton_MouseDown);
			buttonCollection._deleteButton.MouseDown += new MouseButtonEventHandler(_deleteButton_MouseDown);
			buttonCollection.RemoveFromCollection += new DataButtonCollection.RemoveFromCollectionHandler(RemoveFromCollection);
			buttonCollection._configureButton.MouseDown += new MouseButtonEventHandler(_configureButton_MouseDown);
			buttonCollection._searchButton.MouseDown += new MouseButtonEventHandler(_searchButton_MouseDown);
			buttonCollection._expandButton.MouseDown += new MouseButtonEventHandler(_expandButton_MouseDown);
			buttonCollection.MouseDoubleClick += new MouseButtonEventHandler(buttonCollection_MouseDoubleClick);

			// Marks the primary as placed, so a double-click on it refreshes it instead of laying
			// it out again. This holds until DeleteMe clears the flag after the primary's last
			// reference is removed.
			buttonCollection.IsPlaced = true;
		}

		/// <summary>
		/// Takes the first row of the table lookup: its name column is the result, and its uid
		/// column is parsed as the schema id for GetSchemaName. An id with no row makes Rows[0]
		/// throw, and the exception propagates to the caller.
		/// </summary>
		private string GetTableName(int objectId, out int schemaId)
		{
			string name;

			DataFactory tableGetter = new DataFactory(ConnectionStrings.ConnectionString);
			DataTable tableData = new DataTable();
			try
			{
				tableData = tableGetter.RetrieveTable(objectId);

				name = tableData.Rows[0]["name"].ToString();
				schemaId = int.Parse(tableData.Rows[0]["uid"].ToString());

				return name;
			}
			catch (Exception exc)
			{
				throw exc;
			}
			finally
			{
				tableData.Dispose();
				tableGetter = null;
			}
		}

		/// <summary>
		/// Returns the name column of the first row of the schema lookup; as with GetTableName, an
		/// unknown id throws out of here.
		/// </summary>
		private string GetSchemaName(int schemaId)
		{
			DataTable schemaData = new DataTable();
			DataFactory nameGetter = new DataFactory(ConnectionStrings.ConnectionString);
			try
			{
				schemaData = nameGetter.RetrieveSchemaCollection(schemaId);
				return schemaData.Rows[0]["name"].ToString();
			}
			catch (Exception exc)
			{
				throw exc;
			}
			finally
			{
				schemaData.Dispose();
				nameGetter = null;
			}
		}

		/// <summary>
		/// Returns the reference rows unchanged, and the caller owns the DataTable and disposes it
		/// in its own finally block. CalculateLayout reads rkeyid from these rows, and
		/// ActiveRecordChanged also reads fkey and rkey.
		/// </summary>
		private DataTable GetParentReferences(int objectId)
		{
			DataFactory parentGetter = new DataFactory(ConnectionStrings.ConnectionString);
			try
			{
				return parentGetter.RetrieveParentKeys(objectId);
			}
			catch (Exception exc)
			{
				throw exc;
			}
			finally
			{
				parentGetter = null;
			}
		}

		/// <summary>
		/// Same shape as GetParentReferences for the child side; callers read fkeyid, fkey and rkey
		/// from these rows.
		/// </summary>
		private DataTable GetChildReferences(int objectId)
		{
			DataFactory childGetter = new DataFactory(ConnectionStrings.ConnectionString);
			try
			{
				return childGetter.RetrieveChildKeys(objectId);
			}
			catch (Exception exc)
			{
				throw exc;
			}
			finally
			{
				childGetter = null;
			}
		}

		/// <summary>
		/// Each count makes a new DataFactory with the connection string current at the moment of
		/// the call; GetChildReferenceCount below works the same way.
		/// </summary>
		private int GetParentReferenceCount(int objectId)
		{
			DataFactory countGetter = new DataFactory(ConnectionStrings.ConnectionString);
			return countGetter.RetrieveParentKeyCount(objectId);
		}

		private int GetChildReferenceCount(int objectId)
		{
			DataFactory countGetter = new DataFactory(ConnectionStrings.ConnectionString);
			return countGetter.RetrieveChildKeyCount(objectId);
		}

		/// <summary>
		/// Resolves a column name in the given table from a column number taken from a reference
		/// row; ActiveRecordChanged passes the key column number as sortOrder.
		/// </summary>
		private string GetColumnName(int objectId, int sortOrder)
		{
			DataFactory columnGetter = new DataFactory(ConnectionStrings.ConnectionString);
			return columnGetter.RetrieveColumnName(objectId, sortOrder);
		}

		/// <summary>
		/// Sets HasRows on each _tableInfo entry whose table returns at least one row for a request
		/// whose last argument is 1. Nothing here sets the flag to false, so entries already true
		/// stay true and the pass can only add tables.
		/// </summary>
		private void GetQuickRowIndicator()
		{
			DataTable rowInfo = new DataTable();

			DataFactory rowGetter = new DataFactory(ConnectionStrings.ConnectionString);

			try
			{
				for (int i = 0; i < _tableInfo.Count; i++)
				{
					rowInfo = rowGetter.RetrieveUserTable(_tableInfo[i].QualifiedName, _tableInfo[i].TableName, 1);
					if (rowInfo.Rows.Count > 0)
					{
						_tableInfo[i].HasRows = true;
					}
				}
			}
			finally
			{
				rowInfo.Dispose();
				rowGetter = null;
			}
		}

		/// <summary>
		/// Collects the Ordinal of each selected item, in list order. For example, items with
		/// ordinals 0, 2 and 5 where only 0 and 5 are selected give [0, 5]; nothing selected gives
		/// an empty list.
		/// </summary>
		private List<int> MakeDisplayPreferences(CompactDisplayInfo displayInfo)
		{
			List<int> ordinals = new List<int>();

			for (int i = 0; i < displayInfo.Count; i++)
			{
				if (displayInfo[i].IsSelected)
				{
					ordinals.Add(displayInfo[i].Ordinal);
				}
			}

			return ordinals;
		}

		/// <summary>
		/// Expands a tile in place. It adds a connector grid in row 1 and a data grid in row 2 of
		/// the given grid, both in the tile's column. It then fills the data grid with one new tile
		/// per kept parent reference in columns 0 to ParentCount - 1, followed by one per kept
		/// child reference. ParentCount and ChildCount must already hold the database counts,
		/// because the data grid gets that many columns before the reference rows are read.
		/// </summary>
		private void CalculateLayout(DataButtonCollection buttonCollection, Grid grid)
		{
			if (buttonCollection.HasChildren)
			{
				if (buttonCollection.Level + 1 > _maxLevel)
				{
					_maxLevel++;
				}

				buttonCollection._verticalDown.Visibility = Visibility.Visible;
				// A grid with one row holds only tiles, so PrepareGrid adds the connector and data
				// rows; a sibling expanded later in the same data grid finds three rows and reuses
				// them.
				if (grid.RowDefinitions.Count == 1)
				{
					PrepareGrid(grid);
				}

				Grid connectorGrid = new Grid();

				RowDefinition row = new RowDefinition();
				row.Height = new GridLength(_horizontalHeight);
				connectorGrid.RowDefinitions.Add(row);

				ColumnDefinition column = new ColumnDefinition();
				connectorGrid.ColumnDefinitions.Add(column);
				grid.Children.Add(connectorGrid);

				Grid.SetRow(connectorGrid, 1);
				Grid.SetColumn(connectorGrid, (int)buttonCollection.Left);
				buttonCollection.ConnectorGrid = connectorGrid;

				// One column per counted reference. Exclusions below remove columns from the end,
				// so the kept tiles stay packed to the left.
				Grid dataGrid = MakeDataBearingGrid(buttonCollection.ParentCount + buttonCollection.ChildCount);
				
				grid.Children.Add(dataGrid);
				Grid.SetRow(dataGrid, 2);
				Grid.SetColumn(dataGrid, (int)buttonCollection.Left);
				buttonCollection.DataGrid = dataGrid;
				
				// Only _centrePoint changes here; ClearWorkArea passes it on to DeleteMe.
				if (buttonCollection.ParentCount > 0 && buttonCollection.ChildCount > 0)
				{
					CalculateCentrePoint(buttonCollection.ParentCount, buttonCollection.ChildCount);
				}
				else
				{
					CalculateCentrePoint(grid);
				}


				if (buttonCollection.ParentCount > 0)
				{
					DataTable parentInfo = new DataTable();

					try
					{
						parentInfo = GetParentReferences(buttonCollection.ObjectId);
						int skippedColumns = 0;

						for (int i = 0; i < parentInfo.Rows.Count; i++)
						{
							if(_excludeEmptyTables)
							{
								// When no _tableInfo entry has the parent's id, the placeholder
								// TableDetail created here is the one tested for HasRows.
								TableDetail detail = new TableDetail(null, null, 0, 0, 0);
								int pId = int.Parse(parentInfo.Rows[i]["rkeyid"].ToString());
								for (int j = 0; j < _tableInfo.Count; j++)
								{
									if(_tableInfo[j].ObjectId == pId)
									{
										detail = _tableInfo[j];
										break;
									}
								}
								// Skipping a reference lowers ParentCount, drops the last
								// data-grid column and advances skippedColumns, so later rows land
								// at column i - skippedColumns. For example, four parent rows with
								// row 1 empty put rows 0, 2 and 3 in columns 0, 1 and 2, and leave
								// ParentCount at 3 with one grid column fewer.
								if (!detail.HasRows)
								{
									skippedColumns++;
									buttonCollection.ParentCount -= 1;
									int columnCounter = buttonCollection.DataGrid.ColumnDefinitions.Count - 1;
									buttonCollection.DataGrid.ColumnDefinitions.RemoveAt(columnCounter);
									continue;
								}
							}

							// Despite the variable name, this tile stands for a parent reference:
							// ButtonKind Parent and the _parent* brushes set its role.
							DataButtonCollection childButton = new DataButtonCollection();
							childButton.Width = _objectWidth;
							childButton.Height = _objectHeight;
							childButton._verticalUp.Visibility = Visibility.Visible;

							// The double-click handler is what lets this tile be expanded one
							// level further later.
							childButton.MouseDoubleClick += new MouseButtonEventHandler(buttonCollection_MouseDoubleClick);

							//Hook up events
							childButton._detachButton.MouseDown += new MouseButtonEventHandler(_detachButton_MouseDown);
							childButton._deleteButton.MouseDown += new MouseButtonEventHandler(_deleteButton_MouseDown);
							childButton.RemoveFromCollection += new DataButtonCollection.RemoveFromCollectionHandler(RemoveFromCollection);
							childButton._configureButton.MouseDown += new MouseButtonEventHandler(_configureButton_MouseDown);
							childButton._searchButton.MouseDown += new MouseButtonEventHandler(_searchButton_MouseDown);
							childButton._expandButton.MouseDown += new MouseButtonEventHandler(_expandButton_MouseDown);

							childButton.UniqueIdentifier = Guid.NewGuid();
							childButton.BasicBrush = _parentBasic;
							childButton.MouseOverBrush = _parentHighlight;
							childButton.TextBrush = _parentText;
							childButton.DisplayPreference = new List<int>();
							childButton.ButtonKind = DataButtonCollection.ButtonType.Parent;

							buttonCollection.DataGrid.Children.Add(childButton);
							Grid.SetColumn(childButton, i - skippedColumns);
							buttonCollection.DataGrid.ColumnDefinitions[i - skippedColumns].Width = new GridLength(295, GridUnitType.Auto);

							childButton.Left = i - skippedColumns;
							Grid.SetRow(childButton, 0);
							Grid.SetColumnSpan(childButton, 1);
							Grid.SetRowSpan(childButton, 1);

							childButton.ZOrder = 0;
							Panel.SetZIndex(childButton, childButton.ZOrder);
							childButton.VerticalAlignment = System.Windows.VerticalAlignment.Top;
							childButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;

							// MakeObjectInfo queries the table and schema names for this id, so
							// each new tile costs two lookups on top of the reference query.
							int parentTableId = int.Parse(parentInfo.Rows[i]["rkeyid"].ToString());
							childButton.SyncInformation = MakeObjectInfo(parentTableId, String.Empty, String.Empty);
										
							_tableCollection.Add(childButton);
							
							childButton.ParentGuid = buttonCollection.UniqueIdentifier;
							// A Level one below the expanded tile, plus a ParentGuid pointing back
							// at it, is how FindChildren, MakeHorizontalConnectors and
							// ActiveRecordChanged find this tile again.
							childButton.Level = (buttonCollection.Level + 1);
							childButton.ToolTip = "Parent of " + buttonCollection.TableName;
						}
					}
					catch (Exception exc)
					{
						throw exc;
					}
					finally
					{
						parentInfo.Dispose();
					}

					buttonCollection.DataGrid.RowDefinitions[0].Height = new GridLength(215 + 0.175, GridUnitType.Auto);
				}

				// Child references use the same construction keyed by fkeyid. Their columns start
				// after the parent tiles and use ParentCount as already reduced by exclusions:
				// with 3 kept parents, child rows 0 and 1 go to columns 3 and 4.
				if (buttonCollection.ChildCount > 0)
				{
					DataTable childInfo = new DataTable();

					try
					{
						childInfo = GetChildReferences(buttonCollection.ObjectId);
						int skippedColumns = 0;

						for (int i = 0; i < childInfo.Rows.Count; i++)
						{
							if (_excludeEmptyTables)
							{
								int tId = int.Parse(childInfo.Rows[i]["fkeyid"].ToString());
								TableDetail detail = new TableDetail(null, null, 0, 0, 0);
								for (int j = 0; j < _tableInfo.Count; j++)
								{
									if (_tableInfo[j].ObjectId == tId)
									{
										detail = _tableInfo[j];
										break;
									}
								}
								if (!detail.HasRows)
								{
									skippedColumns++;
									// Dropping a child reference lowers ChildCount and removes the
									// last column, the same packing as on the parent side.
									buttonCollection.ChildCount -= 1;
									int columnCounter = buttonCollection.DataGrid.ColumnDefinitions.Count - 1;
									buttonCollection.DataGrid.ColumnDefinitions.RemoveAt(columnCounter);
									continue;
								}
							}

							DataButtonCollection childButton = new DataButtonCollection();
							childButton.Width = _objectWidth;
							childButton.Height = _objectHeight;
							childButton._verticalUp.Visibility = Visibility.Visible;
							
							childButton.MouseDoubleClick += new MouseButtonEventHandler(buttonCollection_MouseDoubleClick);
							
							//Hook up events
							childButton._detachButton.MouseDown += new MouseButtonEventHandler(_detachButton_MouseDown);
							childButton._deleteButton.MouseDown += new MouseButtonEventHandler(_deleteButton_MouseDown);
							childButton.RemoveFromCollection += new DataButtonCollection.RemoveFromCollectionHandler(RemoveFromCollection);
							childButton._configureButton.MouseDown += new MouseButtonEventHandler(_configureButton_MouseDown);
							childButton._searchButton.MouseDown += new MouseButtonEventHandler(_searchButton_MouseDown);
							childButton._expandButton.MouseDown += new MouseButtonEventHandler(_expandButton_MouseDown);

							//Differentiate
							childButton.UniqueIdentifier = Guid.NewGuid();
							childButton.BasicBrush = _childBasic;
							childButton.MouseOverBrush = _childHighlight;
							childButton.TextBrush = _childText;
							childButton.DisplayPreference = new List<int>();
							childButton.ButtonKind = DataButtonCollection.ButtonType.Child;

							buttonCollection.DataGrid.Children.Add(childButton);
							Grid.SetColumn(childButton, buttonCollection.ParentCount + (i - skippedColumns));
							buttonCollection.DataGrid.ColumnDefinitions[buttonCollection.ParentCount + (i - skippedColumns)].Width = new GridLength(295, GridUnitType.Auto);

							childButton.Left = buttonCollection.ParentCount + (i - skippedColumns);
							Grid.SetRow(childButton, 0);
							Grid.SetColumnSpan(childButton, 1);
							Grid.SetRowSpan(childButton, 1);
							
							childButton.ZOrder = 0;
							Panel.SetZIndex(childButton, childButton.ZOrder);
							childButton.VerticalAlignment = System.Windows.VerticalAlignment.Top;
							childButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
							
							int childTableId = int.Parse(childInfo.Rows[i]["fkeyid"].ToString());
							childButton.SyncInformation = MakeObjectInfo(childTableId, String.Empty, String.Empty);
							_tableCollection.Add(childButton);

							childButton.ParentGuid = buttonCollection.UniqueIdentifier;
							childButton.Level = (buttonCollection.Level + 1);
							childButton.ToolTip = "Child of " + buttonCollection.TableName;
						}
					}
					catch (Exception exc)
					{
						throw exc;
					}
					finally
					{
						childInfo.Dispose();
					}

					buttonCollection.DataGrid.RowDefinitions[0].Height = new GridLength(215 + 0.175, GridUnitType.Auto);
				}

				if (_realCenter == 0)
				{
					_realCenter = ((_tableCollection.Count - 1) / 2.0) * 175;
				}

				// Every layout re-measures the bars across the whole tree, since a wider data grid
				// changes the bar lengths of the tiles above it.
				MakeHorizontalConnectors();

				// Only a tile that was laid out with references is marked placed. Any other tile
				// stays unplaced, so each double-click on it queries the counts again.
				buttonCollection.IsPlaced = true;
			}
		}

		/// <summary>
		/// Draws the horizontal bar under each expanded tile at levels 0 to _maxLevel - 1. The bar
		/// is created on first use and reused from ConnectorGrid.Children[0] afterwards. Its length
		/// is the measured width of the tile's data grid, less half the widths of the first and
		/// last reference tiles, plus _horizontalHeight. For an end tile that is itself expanded,
		/// half its data grid's width is used instead of half its own width.
		/// </summary>
		private void MakeHorizontalConnectors()
		{
			for (int i = 0; i < _maxLevel; i++)
			{
				for (int j = 0; j < _tableCollection.Count; j++)
				{
					if (_tableCollection[j].Level == i && _tableCollection[j].HasChildren)
					{
						Horizontal horizontal = null;
						if(_tableCollection[j].ConnectorGrid.Children.Count == 0)
						{
						  horizontal = new Horizontal();
						  _tableCollection[j].ConnectorGrid.Children.Add(horizontal);
						}
						else
						{
						  horizontal = (Horizontal)_tableCollection[j].ConnectorGrid.Children[0];
						}
						
						// UpdateLayout plus an unconstrained Measure make DesiredSize current
						// before the next arrange pass, since the grid may have just gained or
						// lost columns.
						_tableCollection[j].DataGrid.UpdateLayout();
						_tableCollection[j].DataGrid.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
						double dataGridWidth = _tableCollection[j].DataGrid.DesiredSize.Width;

						double firstChildHalfWidth = 0;
						double lastChildHalfWidth = 0;
						bool foundFirst = false;
						bool foundSecond = false;

						// The first and last references are found by Left equal to 0 and to
						// ParentCount + ChildCount - 1, so Left has to match the column in the
						// parent's data grid; DeleteMe keeps it matching when a sibling is
						// removed.
						for (int k = 0; k < _tableCollection.Count; k++)
						{
							//Find the first child
							if (_tableCollection[k].Level == (i + 1) && _tableCollection[k].ParentGuid == _tableCollection[j].UniqueIdentifier && _tableCollection[k].Left == 0)
							{
								if (_tableCollection[k].HasChildren)
								{
									_tableCollection[k].DataGrid.UpdateLayout();
									_tableCollection[k].DataGrid.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
									firstChildHalfWidth = _tableCollection[k].DataGrid.DesiredSize.Width / 2;
								}
								else
								{
									firstChildHalfWidth = _tableCollection[k].Width / 2;
								}
								foundFirst = true;
							}
							//Find the last child
							if (_tableCollection[k].Level == (i + 1) && _tableCollection[k].ParentGuid == _tableCollection[j].UniqueIdentifier && _tableCollection[k].Left == (_tableCollection[j].ParentCount + _tableCollection[j].ChildCount) - 1)
							{
								if (_tableCollection[k].HasChildren)
								{
									_tableCollection[k].DataGrid.UpdateLayout();
									_tableCollection[k].DataGrid.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
									lastChildHalfWidth = _tableCollection[k].DataGrid.DesiredSize.Width / 2;
								}
								else
								{
									lastChildHalfWidth = _tableCollection[k].Width / 2;
								}
								foundSecond = true;
							}
							
							if (foundFirst)
							{
								if (foundSecond)
								{
									break;
								}
							}
						}

						// For example, a data grid measuring 705 with unexpanded end tiles 235
						// wide gives 705 - (117.5 + 117.5 - 5) = 475 as the length and 117.5 - 5 =
						// 112.5 as the left margin. A half-width of exactly 5 is left out of the
						// subtraction but still sets the margin.
						dataGridWidth -= (firstChildHalfWidth == 5 ? 0 : firstChildHalfWidth) + (lastChildHalfWidth == 5 ? 0 : lastChildHalfWidth) - _horizontalHeight;

						// A lone unexpanded reference measuring 235 gives 235 - 230 = 5, which is
						// below _objectWidth, so that tile gets no bar.
						if (dataGridWidth < _objectWidth)
						{
							_tableCollection[j].ConnectorGrid.Children.Remove(horizontal);
						}
						else
						{
							horizontal.Length = dataGridWidth;
							horizontal.Margin = new Thickness(firstChildHalfWidth - _horizontalHeight, 0, 0, 0);
							horizontal.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns direct descendants only: tiles whose ParentGuid is the given tile's identifier,
		/// excluding the self-parented primary, in _tableCollection order.
		/// </summary>
		private List<DataButtonCollection> FindChildren(DataButtonCollection parent)
		{
			List<DataButtonCollection> result = new List<DataButtonCollection>();

			for (int i = 0; i < _tableCollection.Count; i++)
			{
				if (_tableCollection[i].ParentGuid == parent.UniqueIdentifier && _tableCollection[i].ParentGuid != _tableCollection[i].UniqueIdentifier)
				{
					result.Add(_tableCollection[i]);
				}
			}
			return result;
		}

		/// <summary>
		/// Like FindChildren, but restricted to tiles whose ParentCount + ChildCount is at least 1.
		/// </summary>
		private List<DataButtonCollection> FindChildrenWithChildren(DataButtonCollection parent)
		{
			List<DataButtonCollection> result = new List<DataButtonCollection>();

			for (int i = 0; i < _tableCollection.Count; i++)
			{
				if (_tableCollection[i].ParentGuid == parent.UniqueIdentifier && _tableCollection[i].ParentGuid != _tableCollection[i].UniqueIdentifier && (_tableCollection[i].ParentCount + _tableCollection[i].ChildCount) >= 1)
				{
					result.Add(_tableCollection[i]);
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the first tile whose identifier equals the given tile's ParentGuid, or null when
		/// none does; for the primary this returns the primary itself.
		/// </summary>
		private DataButtonCollection FindParentButton(DataButtonCollection buttonCollection)
		{
			DataButtonCollection result = null;

			for (int i = 0; i < _tableCollection.Count; i++)
			{
				if (_tableCollection[i].UniqueIdentifier == buttonCollection.ParentGuid)
				{
					result = _tableCollection[i];
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Builds a tile's identity from its object id using two queries. The third value passed is
		/// schema and table joined by a dot without bracket quoting, unlike the QualifiedName that
		/// ReconstitutePrimary builds.
		/// </summary>
		private ObjectInfo MakeObjectInfo(int objectId, string integrityClause, string whereClause)
		{
			ObjectInfo obInfo = new ObjectInfo("", "", "", "", "", int.MinValue);
			
			int schemaId;
			string tableName = GetTableName(objectId, out schemaId);
			
			string schemaName = GetSchemaName(schemaId);
			
			obInfo = new ObjectInfo(schemaName, tableName, schemaName + "." + tableName, integrityClause, whereClause, objectId);
			return obInfo;
		}

		/// <summary>
		/// Bracket-quotes an identifier by doubling each closing bracket: a]b becomes [a]]b], and
		/// null becomes [].
		/// </summary>
		private static string QuoteIdentifier(string name)
		{
			return "[" + (name ?? String.Empty).Replace("]", "]]") + "]";
		}

		/// <summary>
		/// A key value as SQL Server reads it whatever the culture: dates in ISO 8601, numbers with a point
		/// </summary>
		private static string InvariantText(object value)
		{
			// DBNull converts to an empty string, which ActiveRecordChanged treats as a missing
			// key value.
			return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		#region Teardown

		/// <summary>
		/// Removes one tile. A detached tile only leaves _detachedCollection and goes to
		/// DeleteThis. An attached non-primary tile is taken out of its spawning tile's data grid
		/// and column list, that tile's count for this kind drops by one, and later siblings shift
		/// one column left. The primary is only removed from _discoverySpace. Descendants of the
		/// removed tile are not visited here.
		/// </summary>
		private void DeleteMe(DataButtonCollection button, Point p)
		{
			if(button.IsDetached)
			{
				_detachedCollection.Remove(button);
				DeleteThis(button);
				button = null;
                
                return;
			}

			_tableCollection.Remove(button);
			if (button.ButtonKind != DataButtonCollection.ButtonType.Primary)
			{
				try
				{
					// Captured before teardown because it is both the column to delete and the
					// threshold for shifting: deleting column 1 among siblings at 0, 1, 2 and 3
					// moves the last two to 1 and 2.
					int removedColumn = (int)button.Left;
					DataButtonCollection parentButton = FindParentButton(button);
					
					if (button.ButtonKind == DataButtonCollection.ButtonType.Parent)
					{
						parentButton.ParentCount -= 1;
					}
					else
					{
						parentButton.ChildCount -= 1;
					}
					
					// With no references left, the spawning tile hides its down line and becomes
					// unplaced, so a double-click can lay it out again.
					if (parentButton.ParentCount + parentButton.ChildCount <= 0)
					{
						parentButton._verticalDown.Visibility = Visibility.Hidden;
						parentButton.IsPlaced = false;
					}
					
					parentButton.DataGrid.Children.Remove(button);
					parentButton.DataGrid.ColumnDefinitions.RemoveAt(removedColumn);
					
					// Removes the spawning tile's horizontal bar. MakeHorizontalConnectors at the
					// end creates a new one if the remaining width still reaches _objectWidth.
					for (int i = 0; i < parentButton.ConnectorGrid.Children.Count; i++)
					{
						if (parentButton.ConnectorGrid.Children[i].GetType() == typeof(FENLEVIA.Common.Connector.Horizontal))
						{
							parentButton.ConnectorGrid.Children.Remove(parentButton.ConnectorGrid.Children[i]);
							break;
						}
					}

					button.Teardown();

					List<DataButtonCollection> children = FindChildren(parentButton);
					for (int i = 0; i < children.Count; i++)
					{
						if (children[i].Left > removedColumn)
						{
							children[i].Left -= 1;
							
							// The sibling's connector and data grids share its column in the same
							// grid, so all three move together.
							Grid.SetColumn(children[i], (int)children[i].Left);
							Grid.SetColumn(children[i].DataGrid, (int)children[i].Left);
							Grid.SetColumn(children[i].ConnectorGrid, (int)children[i].Left);
							
						}
					}
                    // The point comes from the caller: _deleteButton_MouseDown sends minus half
                    // the removed width, and ClearWorkArea sends _centrePoint. An exception
                    // anywhere in this block skips the rest of the block, but the connector
                    // rebuild below still runs.
                    TheSizeChanged(p);
				}
				catch (Exception)
				{
				}
			}
			else
			{
				_discoverySpace.Children.Remove(button);
			}

			button = null;

			MakeHorizontalConnectors();

			#region Force a garbage collection
			// Forced collections of generations 2, 1 and 0 run after every deletion, including
			// each one made during ClearWorkArea.
			GC.Collect(2, GCCollectionMode.Forced);
			GC.Collect(1, GCCollectionMode.Forced);
			GC.Collect(0, GCCollectionMode.Forced);
			#endregion
		}

		/// <summary>
		/// Returns all attached tiles at a level, across every branch of the tree, not just
		/// siblings.
		/// </summary>
		private List<DataButtonCollection> FindButtonsOnSameLevel(int level)
		{
			List<DataButtonCollection> result = new List<DataButtonCollection>();

			for (int k = 0; k < _tableCollection.Count; k++)
			{
				if (_tableCollection[k].Level == level)
				{
					result.Add(_tableCollection[k]);
				}
			}
			return result;
		}

		/// <summary>
		/// Counts the tiles at a level that have IsBigScreen set. The screen handlers compare it
		/// with 1 after opening and with 0 after closing, so the down lines at that level are
		/// adjusted and restored once per level rather than once per screen.
		/// </summary>
		private int BigScreenButtonCount(int level)
		{
			int count = 0;

			List<DataButtonCollection> sameLevel = FindButtonsOnSameLevel(level);
			for (int k = 0; k < sameLevel.Count; k++)
			{
				if (sameLevel[k].IsBigScreen)
				{
					count += 1;
				}
			}

			return count;
		}

		#endregion

		#region Detach Handler

		/// <summary>
		/// Rebuilds the layout under a cached tile without querying the database. It creates fresh
		/// connector and data grids, puts each existing descendant found by FindChildren into the
		/// data grid at its stored Left, rewires its button handlers and recurses depth-first. The
		/// cached ParentCount and ChildCount size the data grid, so they must agree with the
		/// descendants' Left values.
		/// </summary>
		private void ReconstituteChildren(DataButtonCollection buttonCollection, Grid grid)
		{
			if (buttonCollection.HasChildren)
			{
				if (buttonCollection.Level + 1 > _maxLevel)
				{
					_maxLevel++;
				}

				buttonCollection._verticalDown.Visibility = Visibility.Visible;
				if (grid.RowDefinitions.Count == 1)
				{
					PrepareGrid(grid);
				}

				Grid connectorGrid = new Grid();

				RowDefinition row = new RowDefinition();
				row.Height = new GridLength(_horizontalHeight);
				connectorGrid.RowDefinitions.Add(row);

				ColumnDefinition column = new ColumnDefinition();
				connectorGrid.ColumnDefinitions.Add(column);
				grid.Children.Add(connectorGrid);

				Grid.SetRow(connectorGrid, 1);
				Grid.SetColumn(connectorGrid, (int)buttonCollection.Left);
				buttonCollection.ConnectorGrid = connectorGrid;

				Grid dataGrid = MakeDataBearingGrid(buttonCollection.ParentCount + buttonCollection.ChildCount);

				grid.Children.Add(dataGrid);
				Grid.SetRow(dataGrid, 2);
				Grid.SetColumn(dataGrid, (int)buttonCollection.Left);
				buttonCollection.DataGrid = dataGrid;

				List<DataButtonCollection> children =
					FindChildren(buttonCollection);

				for (int i = 0; i < children.Count; i++)
				{
					children[i].Width = _objectWidth;
					children[i].Height = _objectHeight;
					children[i]._verticalUp.Visibility = Visibility.Visible;

					children[i]._detachButton.MouseDown += new MouseButtonEventHandler(_detachButton_MouseDown);
					children[i]._deleteButton.MouseDown += new MouseButtonEventHandler(_deleteButton_MouseDown);
					children[i].RemoveFromCollection += new DataButtonCollection.RemoveFromCollectionHandler(RemoveFromCollection);
					children[i]._configureButton.MouseDown += new MouseButtonEventHandler(_configureButton_MouseDown);
					children[i]._searchButton.MouseDown += new MouseButtonEventHandler(_searchButton_MouseDown);
					children[i]._expandButton.MouseDown += new MouseButtonEventHandler(_expandButton_MouseDown);

					// A cached tile that still has a parent element is left where it is, since WPF
					// throws when an element that already has a parent is added to another panel.
					if (children[i].Parent == null)
					{
						buttonCollection.DataGrid.Children.Add(children[i]);
					}
					Grid.SetColumn(children[i], (int)children[i].Left);
					buttonCollection.DataGrid.ColumnDefinitions[i].Width = new GridLength(295, GridUnitType.Auto);

					Grid.SetRow(children[i], 0);
					Grid.SetColumnSpan(children[i], 1);
					Grid.SetRowSpan(children[i], 1);

					
					children[i].ZOrder = 0;
					Panel.SetZIndex(children[i], children[i].ZOrder);
					children[i].VerticalAlignment = System.Windows.VerticalAlignment.Top;
					children[i].HorizontalAlignment = System.Windows.HorizontalAlignment.Center;

					// The recursion lays out the next level inside this data grid, which
					// PrepareGrid extends when the first descendant with references is reached.
					ReconstituteChildren(children[i], buttonCollection.DataGrid);

					buttonCollection.IsPlaced = true;
				}

				MakeHorizontalConnectors();
			}
		}

		#endregion

		#region Layout

		/// <summary>
		/// Builds one row and columnCount columns, all Auto; width and height are stored in the
		/// GridLength values, but Auto sizing ignores them and the cells fit their content.
		/// </summary>
		private Grid MakeGrid(int columnCount, double width, double height)
		{
			Grid dGrid = new Grid();

			RowDefinition row = new RowDefinition();
			row.Height = new GridLength(height, GridUnitType.Auto);
			dGrid.RowDefinitions.Add(row);

			for (int i = 0; i < columnCount; i++)
			{
				ColumnDefinition column = new ColumnDefinition();
				column.Width = new GridLength(width, GridUnitType.Auto);
				dGrid.ColumnDefinitions.Add(column);
			}
			return dGrid;
		}

		private Grid MakeDataBearingGrid(int columnCount)
		{
			return MakeGrid(columnCount, 295, 215 + 0.175);
		}

		/// <summary>
		/// Adds row 1 for the connector grid and row 2 for the data grid beneath the tiles in row
		/// 0.
		/// </summary>
		private void PrepareGrid(Grid grid)
		{
			RowDefinition row = new RowDefinition();
			row.Height = new GridLength(_horizontalHeight, GridUnitType.Auto);
			grid.RowDefinitions.Add(row);
			
			row = new RowDefinition();
			row.Height = new GridLength(215 + 0.175, GridUnitType.Auto);
			grid.RowDefinitions.Add(row);
		}

		private void CalculateCentrePoint(Grid grid)
		{
			// Takes half the column count rounded up and the last row index: a grid with 3 columns
			// and 3 rows gives (2, 2).
			_centrePoint = new Point(Math.Ceiling(grid.ColumnDefinitions.Count / 2.0), grid.RowDefinitions.Count - 1);
		}

		private void CalculateCentrePoint(int parentCount, int childCount)
		{
			// Gives (parentCount, 0), for example (2, 0) with two parents; childCount does not
			// affect the result.
			_centrePoint = new Point(parentCount, 0);
		}

		#endregion

		#region UnPin

		/// <summary>
		/// Clears IsPinned on a tile and then, depth-first, on its descendants. For a tile with
		/// references, it re-filters them on the current active row and subscribes to later row
		/// changes; it also adds the double-click handler. A tile that is already unpinned is
		/// skipped together with its whole subtree. This is where tiles pinned by
		/// ReconstitutePrimary regain those handlers.
		/// </summary>
		private void UnPin(DataButtonCollection button)
		{
			if (button.IsPinned)
			{
				button.IsPinned = false;
				if (button.HasChildren)
				{
					List<DataButtonCollection> children = FindChildren(button);
					for (int i = 0; i < children.Count; i++)
					{
						UnPin(children[i]);
					}

					ActiveRecordChanged(button);
					button.ActiveRecordChanged += new DataButtonCollection.ActiveRecordChangedHandler(ActiveRecordChanged);
				}
				try
				{
					button.MouseDoubleClick += new MouseButtonEventHandler(buttonCollection_MouseDoubleClick);
				}
				catch
				{
				}
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Counts detached tiles that have IsBigScreen set.
		/// </summary>
		public int DetachedBigScreenButtonCount()
		{
			int count = 0;
			for (int k = 0; k < _detachedCollection.Count; k++)
			{
				if (_detachedCollection[k].IsBigScreen)
				{
					count += 1;
				}
			}
			return count;
		}

		/// <summary>
		/// Empties the surface. It deletes the primary's direct references one by one, then the
		/// primary, then clears _tableCollection outright. It then sends every detached tile
		/// through DeleteThis and finally removes any DataButtonCollection still sitting in
		/// _discoverySpace.
		/// </summary>
		public void ClearWorkArea()
		{
			_maxLevel = 0;
			for (int i = 0; i < _tableCollection.Count; i++)
			{
				if (_tableCollection[i].ButtonKind == DataButtonCollection.ButtonType.Primary)
				{
					// The list is fetched again after each deletion because DeleteMe removes that
					// tile from _tableCollection. Index i keeps pointing at the primary as long as
					// the primary was added before its references, as CalculateInitialLayout does.
					List<DataButtonCollection> children = FindChildren(_tableCollection[i]);
					while (children.Count > 0)
					{
						DeleteMe(children[0], _centrePoint);
						children = FindChildren(_tableCollection[i]);
					}

					DeleteMe(_tableCollection[i], _centrePoint);
					break;
				}
			}
			// Deeper tiles that the loop above did not reach leave the list here.
			_tableCollection.Clear();

			while(_detachedCollection.Count > 0)
			{
				DataButtonCollection button = _detachedCollection[0];
				_detachedCollection.Remove(button);
				DeleteThis(button);
				button = null;
			}
			_detachedCollection.Clear();

			for (int i = 0; i < _discoverySpace.Children.Count; i++)
			{
				if (_discoverySpace.Children[i].GetType() == typeof(DataButtonCollection))
				{
					_discoverySpace.Children.Remove(_discoverySpace.Children[i]);
					// Steps back so that the element which moved into slot i after the removal is
					// not skipped.
					i--;
				}
			}
		}

		/// <summary>
		/// Restores cached detached tiles. It refreshes each title and tooltip from _objectInfo,
		/// reloads data and controls, adds the tile to _detachedCollection and hands it to
		/// DetachThis. The tiles get the same handlers as a fresh detached copy: delete, remove,
		/// configure and expand, but not detach, search or double-click.
		/// </summary>
		public void ReconstituteDetachedArea(List<DataButtonCollection> cache)
		{
			for (int i = 0; i < cache.Count; i++)
			{
				cache[i].ButtonTitle.Content = cache[i]._objectInfo.DisplayName;
				cache[i].ButtonTitle.ToolTip = cache[i]._objectInfo.DisplayName;
				cache[i].DataCache = cache[i]._dataCache;
				cache[i].SetData();
				cache[i].SetButtons();
				cache[i].SetFunctions();
				cache[i].SetRecordBar();
				_detachedCollection.Add(cache[i]);

				cache[i]._deleteButton.MouseDown += new MouseButtonEventHandler(_deleteButton_MouseDown);
				cache[i].RemoveFromCollection += new DataButtonCollection.RemoveFromCollectionHandler(RemoveFromCollection);
				cache[i]._configureButton.MouseDown += new MouseButtonEventHandler(_configureButton_MouseDown);
				cache[i]._expandButton.MouseDown += new MouseButtonEventHandler(_expandButton_MouseDown);
				DetachThis(cache[i]);
			}
		}

		/// <summary>
		/// Restores the attached tree from cached tiles. Each tile is reloaded, pinned, given its
		/// identity fields from SyncInformation and added to _tableCollection. Only the primary is
		/// placed on _discoverySpace and wired here; ReconstituteChildren then places the rest
		/// under it. No double-click handler or ActiveRecordChanged subscription is added here,
		/// because UnPin adds them later.
		/// </summary>
		public void ReconstitutePrimary(List<DataButtonCollection> cache)
		{
			DataButtonCollection primaryButton = null;

			for (int i = 0; i < cache.Count; i++)
			{
				cache[i].ButtonTitle.Content = cache[i]._objectInfo.DisplayName;
				cache[i].ButtonTitle.ToolTip = cache[i]._objectInfo.DisplayName;
				cache[i]._dataCache = cache[i]._dataCache;
				cache[i].IsSet = cache[i].IsSet;
				cache[i].SetData();
				cache[i].SetButtons();
				cache[i].SetRecordBar();

				// A tile that was showing an override gets it back from its cached _overRide.
				if (cache[i]._isOverride)
				{
					cache[i].OverRide = cache[i]._overRide;
				}

				cache[i].IsPinned = true;
				cache[i]._objectInfo = cache[i].SyncInformation;
                cache[i].TableName = cache[i]._objectInfo.TableName;
                cache[i].SchemaName = cache[i]._objectInfo.SchemaName;
                cache[i].ObjectId = cache[i]._objectInfo.ObjectId;
                cache[i].WhereClause = cache[i]._objectInfo.WhereClause;
                cache[i].IntegrityClause = cache[i]._objectInfo.IntegrityClause;
      
                // QualifiedName is rebuilt with bracket quoting: schema s and table a]b give
                // [s].[a]]b].
                cache[i].QualifiedName = QuoteIdentifier(cache[i]._objectInfo.SchemaName) + "." + QuoteIdentifier(cache[i]._objectInfo.TableName);
		
				// Tiles are added in cache order, and ClearWorkArea later expects the primary to
				// come before its references in this list.
				_tableCollection.Add(cache[i]);

				if (cache[i].ButtonKind == DataButtonCollection.ButtonType.Primary)
				{
					_discoverySpace.Background = Brushes.Gainsboro;
					
					primaryButton = cache[i];
					primaryButton.ToolTip = "Primary table";
					primaryButton.Left = 0;
					primaryButton.Top = 0;
					primaryButton.ZOrder = 0;
					primaryButton.Level = 0;

					_discoverySpace.Children.Add(primaryButton);
			
					Grid.SetColumn(primaryButton, (int)primaryButton.Left);
					Grid.SetRow(primaryButton, (int)primaryButton.Top);
			
					_discoverySpace.RowDefinitions[(int)primaryButton.Top].Height = new GridLength(215 + 0.175, GridUnitType.Auto);

					Grid.SetColumnSpan(primaryButton, 1);
					Grid.SetRowSpan(primaryButton, 1);
			
					Panel.SetZIndex(primaryButton, primaryButton.ZOrder);
					primaryButton.VerticalAlignment = System.Windows.VerticalAlignment.Top;
					primaryButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;

					//Hook up events
					primaryButton._detachButton.MouseDown += new MouseButtonEventHandler(_detachButton_MouseDown);
					primaryButton._deleteButton.MouseDown += new MouseButtonEventHandler(_deleteButton_MouseDown);
					primaryButton.RemoveFromCollection += new DataButtonCollection.RemoveFromCollectionHandler(RemoveFromCollection);
					primaryButton._configureButton.MouseDown += new MouseButtonEventHandler(_configureButton_MouseDown);
					primaryButton._searchButton.MouseDown += new MouseButtonEventHandler(_searchButton_MouseDown);
					primaryButton._expandButton.MouseDown += new MouseButtonEventHandler(_expandButton_MouseDown);
					
					primaryButton.IsPlaced = true;
				}
			}
			
			// Without a primary in the cache, only _tableCollection is filled and no tile is put
			// on the surface.
			if (primaryButton != null)
			{
				ReconstituteChildren(primaryButton, _discoverySpace);
			}

			// Measures with unlimited space so that DesiredSize is the full tree width; the centre
			// sent out is half of it, so a width of 1410 gives (705, 0).
			_discoverySpace.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));

			_centrePoint = new Point(_discoverySpace.DesiredSize.Width / 2, 0);
			TheSizeChanged(_centrePoint);

		}

		#endregion

		#region Registration Methods
		/// <summary>
		/// Returns true only when the subkey exists, its value is a non-empty string and
		/// RegisterScreen accepts it. A missing subkey gives false directly. A missing value
		/// reaches code.Length as null, and that exception, like any other here, also yields false.
		/// </summary>
		public bool CheckRegistrationKey()
		{
			bool result = false;
			try
			{
				RegistryKey rKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_subKey);
				if (rKey != null)
				{
					string code = (string)rKey.GetValue(_subSubKey);
					if (code.Length != 0)
					{
						RegisterScreen register = new RegisterScreen();
						if (register.EvaluateRegistrationCode(code))
						{
							result = true;
						}
						else
						{
							result = false;
						}
					}
				}
			}
			catch (Exception)
			{
				result = false;
			}
			return result;
		}
		#endregion

		#region Events

		#region Buttons Events

		/// <summary>
		/// Opens a full-view screen for the tile's active row. The tile is found as the parent of
		/// the button's parent Canvas, so the button must sit directly on a Canvas inside the tile.
		/// The tooltip moves to the screen, and DeleteButton_MouseDown restores it after finding
		/// the tile again by UniqueIdentifier.
		/// </summary>
		private void _expandButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!((ExpandButton)sender).IsActive)
			{
				return;
			}

			DataButtonCollection buttonCollection = (DataButtonCollection)((Canvas)((ExpandButton)sender).Parent).Parent;
			buttonCollection.DisableExpandButton();
			DisplayConfigurationScreen dConfigure = new DisplayConfigurationScreen();
			dConfigure.Width = _bigscreenWidth;
            dConfigure.Height = _bigScreenHeight;
            dConfigure.UniqueIdentifier = buttonCollection.UniqueIdentifier;
			dConfigure.ToolTip = buttonCollection.ToolTip.ToString();
			buttonCollection.ToolTip = null;
			// The tile is centred while the screen is open; the close handlers set it back to Top
			// for attached tiles.
			buttonCollection.VerticalAlignment = System.Windows.VerticalAlignment.Center;
			
			dConfigure.MakeOneButton();
			dConfigure.DeleteButton.MouseDown += new MouseButtonEventHandler(DeleteButton_MouseDown);
			dConfigure.DeleteButton.ToolTip = "Ok";
			dConfigure.DeleteButton.IsActive = true;
			dConfigure.Title = "Full Data View";
			dConfigure.SubTitle = "All column values for " + buttonCollection.QualifiedName + ". Click button to close.";
			ExpandedViewScreen vScreen = new ExpandedViewScreen();
			vScreen.Cache = buttonCollection.ActiveRow;
			
			dConfigure.PlaceMainUI(vScreen);

			buttonCollection.ConfigurationScreen = dConfigure;
			
			// For attached tiles, the first big screen at a level calls AdjustVerticalDown(332) on
			// every tile at that level, and then the bars are re-measured; detached tiles raise
			// DetachedBigScreen instead.
			if (!buttonCollection.IsDetached)
			{
				if (BigScreenButtonCount(buttonCollection.Level) == 1)
				{
					List<DataButtonCollection> sameLevel = FindButtonsOnSameLevel(buttonCollection.Level);

					for (int k = 0; k < sameLevel.Count; k++)
					{
						sameLevel[k].AdjustVerticalDown(332);
					}
				}
				MakeHorizontalConnectors();
			}
			else
			{
				DetachedBigScreen();
			}
		}

		/// <summary>
		/// Opens the search screen for the tile. With no connection it first shows a connection
		/// dialog, and cancelling that leaves without opening anything; on success the server and
		/// database names go out through StatusBarAdjuster. The screen's Ok starts with
		/// SetOkButton(false) and leads to SearchOkButton_MouseDown.
		/// </summary>
		private void _searchButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!((SearchButton)sender).IsActive)
			{
				return;
			}

			DataButtonCollection buttonCollection = (DataButtonCollection)((Canvas)((SearchButton)sender).Parent).Parent;
            if (!DataAccess.ConnectionStrings.IsConnected)
            {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.AppStarting;
                ConnectionDialog cd = new ConnectionDialog();
                cd.Title = "Not currently connected";
                cd.SubTitleText = "Please log on to the relevant Sql Server instance.";
                cd.ShowDialog();
                if (cd.WasCancelled)
                {
                    return;
                }
                else
                {
                    try
                    {
                        StatusBarAdjuster(1, cd.ServerName);
                        StatusBarAdjuster(3, cd.DatabaseName);
                    }
                    catch
                    {
                    }
                }
            }
			buttonCollection.DisableSearchButton();
			DisplayConfigurationScreen dConfigure = new DisplayConfigurationScreen();
			dConfigure.Width = _bigscreenWidth;
            dConfigure.Height = _bigScreenHeight;
            dConfigure.UniqueIdentifier = buttonCollection.UniqueIdentifier;
			dConfigure.ToolTip = buttonCollection.ToolTip.ToString();
			buttonCollection.ToolTip = null;
			buttonCollection.VerticalAlignment = System.Windows.VerticalAlignment.Center;
			
			dConfigure.MakeTwoButton();
			dConfigure.OkButton.MouseDown += new MouseButtonEventHandler(SearchOkButton_MouseDown);
			dConfigure.OkButton.ToolTip = "Ok";
			dConfigure.DeleteButton.ToolTip = "Cancel";
			dConfigure.OkButton.IsActive = true;
			dConfigure.DeleteButton.IsActive = true;
			dConfigure.DeleteButton.MouseDown += new MouseButtonEventHandler(DeleteButton_MouseDown);
			dConfigure.Title = "Search Configuration";
			dConfigure.SubTitle = "Search clause for " + buttonCollection.QualifiedName + ". Click parse to enable continue.";
			SearchViewScreen sScreen = new SearchViewScreen();
			sScreen.Cache = buttonCollection.ActiveRow;
			sScreen.QualifiedName = buttonCollection.QualifiedName;
			sScreen.IntegrityClause = buttonCollection.IntegrityClause;
			dConfigure.PlaceMainUI(sScreen);
			sScreen.SetOkButton(false);
			buttonCollection.ConfigurationScreen = dConfigure;
			
			// Unlike the expand and configure handlers, this one has no detached branch; the level
			// check and connector rebuild run whatever the tile's IsDetached value.
			if (BigScreenButtonCount(buttonCollection.Level) == 1)
			{
				List<DataButtonCollection> sameLevel = FindButtonsOnSameLevel(buttonCollection.Level);

				for (int k = 0; k < sameLevel.Count; k++)
				{
					sameLevel[k].AdjustVerticalDown(332);
				}
			}
			MakeHorizontalConnectors();
		}

		/// <summary>
		/// Opens the display configuration screen on the tile's CompactDisplay; OkButton_MouseDown
		/// writes the edited DisplayInfo back, and DeleteButton_MouseDown discards it.
		/// </summary>
		private void _configureButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!((ConfigureButton)sender).IsActive)
			{
				return;
			}

			DataButtonCollection buttonCollection = (DataButtonCollection)((Canvas)((ConfigureButton)sender).Parent).Parent;
			buttonCollection.DisableConfigureButton();
			DisplayConfigurationScreen dConfigure = new DisplayConfigurationScreen();
			dConfigure.Width = _bigscreenWidth;
            dConfigure.Height = _bigScreenHeight;
            dConfigure.UniqueIdentifier = buttonCollection.UniqueIdentifier;
			dConfigure.ToolTip = buttonCollection.ToolTip.ToString();
			buttonCollection.ToolTip = null;
			buttonCollection.VerticalAlignment = System.Windows.VerticalAlignment.Center;

			dConfigure.MakeTwoButton();
			dConfigure.OkButton.MouseDown += new MouseButtonEventHandler(OkButton_MouseDown);
			dConfigure.OkButton.ToolTip = "Ok";
			dConfigure.DeleteButton.ToolTip = "Cancel";
			dConfigure.OkButton.IsActive = true;
			dConfigure.DeleteButton.IsActive = true;
			dConfigure.DeleteButton.MouseDown += new MouseButtonEventHandler(DeleteButton_MouseDown);
			dConfigure.Title = "Display Configuration";
			dConfigure.SubTitle = "Display for " + buttonCollection.QualifiedName + ". Click items to include in display.";
			ButtonConfigurationScreen bScreen = new ButtonConfigurationScreen();
			bScreen.DisplayInfo = buttonCollection.CompactDisplay;
			dConfigure.PlaceMainUI(bScreen);

			buttonCollection.ConfigurationScreen = dConfigure;
			
			if (!buttonCollection.IsDetached)
			{
				if (BigScreenButtonCount(buttonCollection.Level) == 1)
				{
					List<DataButtonCollection> sameLevel = FindButtonsOnSameLevel(buttonCollection.Level);

					for (int k = 0; k < sameLevel.Count; k++)
					{
						sameLevel[k].AdjustVerticalDown(332);
					}
				}
				MakeHorizontalConnectors();
			}
			else
			{
				DetachedBigScreen();
			}
		}

		/// <summary>
		/// Closes any of the three screens without applying anything. The screen is reached from
		/// the sender through its StackPanel, Canvas and screen parents, then matched to its tile
		/// by UniqueIdentifier. Attached tiles are searched first, and detached ones only if none
		/// matched.
		/// </summary>
		private void DeleteButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!((DeleteButton)sender).IsActive)
			{
				return;
			}

			DisplayConfigurationScreen myScreen = (DisplayConfigurationScreen)((Canvas)((StackPanel)((DeleteButton)sender).Parent).Parent).Parent;

			bool isTable = false;

			for (int i = 0; i < _tableCollection.Count; i++)
			{
				if (_tableCollection[i].UniqueIdentifier == myScreen.UniqueIdentifier)
				{
					isTable = true;
					_tableCollection[i].ToolTip = myScreen.ToolTip;
					_tableCollection[i].VerticalAlignment = System.Windows.VerticalAlignment.Top;
					_tableCollection[i].RemoveConfigurationScreen();
						
					// Zero big screens left at the level means the last one there has closed, so
					// RestoreVerticalDown runs on every tile at that level.
					if (BigScreenButtonCount(_tableCollection[i].Level) == 0)
					{
						List<DataButtonCollection> sameLevel = FindButtonsOnSameLevel(_tableCollection[i].Level);

						for (int k = 0; k < sameLevel.Count; k++)
						{
							sameLevel[k].RestoreVerticalDown();
						}
					}
					MakeHorizontalConnectors();
					break;
				}
			}

			if (!isTable)
			{
				for (int i = 0; i < _detachedCollection.Count; i++)
				{
					if (_detachedCollection[i].UniqueIdentifier == myScreen.UniqueIdentifier)
					{
						_detachedCollection[i].ToolTip = myScreen.ToolTip;
						_detachedCollection[i].RemoveConfigurationScreen();
						DetachedBigScreen();
						
						break;
					}
				}

			}
			
		}

		/// <summary>
		/// Applies the display configuration: the ButtonConfigurationScreen found inside the screen
		/// supplies DisplayInfo, which becomes the tile's CompactDisplay before the screen is
		/// removed.
		/// </summary>
		private void OkButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!((OkButton)sender).IsActive)
			{
				return;
			}


			bool isTable = false;
			DisplayConfigurationScreen myScreen = (DisplayConfigurationScreen)((Canvas)((StackPanel)((OkButton)sender).Parent).Parent).Parent;

			for (int i = 0; i < _tableCollection.Count; i++)
			{
				if (_tableCollection[i].UniqueIdentifier == myScreen.UniqueIdentifier)
				{
					isTable = true;
					_tableCollection[i].ToolTip = myScreen.ToolTip;
					_tableCollection[i].VerticalAlignment = System.Windows.VerticalAlignment.Top;
					ButtonConfigurationScreen bScreen = (ButtonConfigurationScreen)myScreen.GetMainUI(typeof(FENLEVIA.Dialogs.ButtonConfigurationScreen));
					_tableCollection[i].CompactDisplay = bScreen.DisplayInfo;
					_tableCollection[i].RemoveConfigurationScreen();

					if (BigScreenButtonCount(_tableCollection[i].Level) == 0)
					{
						List<DataButtonCollection> sameLevel = FindButtonsOnSameLevel(_tableCollection[i].Level);

						for (int k = 0; k < sameLevel.Count; k++)
						{
							sameLevel[k].RestoreVerticalDown();
						}
					}
					MakeHorizontalConnectors();
					break;
				}
			}

			if (!isTable)
			{
				for (int i = 0; i < _detachedCollection.Count; i++)
				{
					if (_detachedCollection[i].UniqueIdentifier == myScreen.UniqueIdentifier)
					{
						ButtonConfigurationScreen bScreen = (ButtonConfigurationScreen)myScreen.GetMainUI(typeof(FENLEVIA.Dialogs.ButtonConfigurationScreen));
						_detachedCollection[i].CompactDisplay = bScreen.DisplayInfo;
						_detachedCollection[i].ToolTip = myScreen.ToolTip;
						_detachedCollection[i].RemoveConfigurationScreen();
						DetachedBigScreen();
						
						break;
					}
				}
			}
		}

		/// <summary>
		/// Applies a search clause. Without a valid registration it shows a message, raises
		/// ActivateBuy and stops, leaving the screen open. Otherwise the where clause goes into
		/// SyncInformation for an attached tile or into WhereClause for a detached one.
		/// </summary>
		private void SearchOkButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!((OkButton)sender).IsActive)
			{
				return;
			}

			if (!CheckRegistrationKey())
			{
				MessageBox.Show("The trial version of Sql Scout will not allow the application of search criteria. Please register to remove this limitation.", "Trial Version Limitation Exceeded", MessageBoxButton.OK, MessageBoxImage.Information);
				try
				{
					ActivateBuy();
				}
				catch
				{
				}
				return;
			}

			bool isTable = false;
			DisplayConfigurationScreen myScreen = (DisplayConfigurationScreen)((Canvas)((StackPanel)((OkButton)sender).Parent).Parent).Parent;

			for (int i = 0; i < _tableCollection.Count; i++)
			{
				if (_tableCollection[i].UniqueIdentifier == myScreen.UniqueIdentifier)
				{
					isTable = true;
					_tableCollection[i].ToolTip = myScreen.ToolTip;
					_tableCollection[i].VerticalAlignment = System.Windows.VerticalAlignment.Top;
					SearchViewScreen sScreen = (SearchViewScreen)myScreen.GetMainUI(typeof(FENLEVIA.Dialogs.SearchViewScreen));

					// If a SqlException escapes the assignment below, the steps after it,
					// including RemoveConfigurationScreen, are skipped, so the screen stays open
					// and the message is shown.
					try
					{
						// The value is read, changed and assigned back, so the tile receives a
						// fresh SyncInformation assignment whether ObjectInfo is a class or a
						// struct.
						ObjectInfo oInfo = _tableCollection[i].SyncInformation;
						oInfo.WhereClause = sScreen.WhereClause;
						_tableCollection[i].SyncInformation = oInfo;
						_tableCollection[i].RemoveConfigurationScreen();

						if (BigScreenButtonCount(_tableCollection[i].Level) == 0)
						{
							List<DataButtonCollection> sameLevel = FindButtonsOnSameLevel(_tableCollection[i].Level);

							for (int k = 0; k < sameLevel.Count; k++)
							{
								sameLevel[k].RestoreVerticalDown();
							}
						}
						
						// A filtered tile and its subtree stop being pinned; UnPin then
						// re-attaches double-click and row-change filtering.
						if (_tableCollection[i].IsPinned)
						{
							UnPin(_tableCollection[i]);
						}

						MakeHorizontalConnectors();
					}
					catch (SqlException sExc)
					{
						MessageBox.Show("The following error was returned by the where clause \r\n" + sExc.Message, "Where Clause Failed", MessageBoxButton.OK, MessageBoxImage.Stop);
					}
					break;

				}
			}

			if (!isTable)
			{
				for (int i = 0; i < _detachedCollection.Count; i++)
				{
					if (_detachedCollection[i].UniqueIdentifier == myScreen.UniqueIdentifier)
					{
						SearchViewScreen sScreen = (SearchViewScreen)myScreen.GetMainUI(typeof(FENLEVIA.Dialogs.SearchViewScreen));
						
						try
						{
							_detachedCollection[i].WhereClause = sScreen.WhereClause;
							_detachedCollection[i].ToolTip = myScreen.ToolTip;
							_detachedCollection[i].RemoveConfigurationScreen();
							DetachedBigScreen();
						}
						catch (SqlException sExc)
						{
							MessageBox.Show("The following error was returned by the where clause \r\n" + sExc.Message, "Where-clause Failed", MessageBoxButton.OK, MessageBoxImage.Stop);
						}
						break;
					}
				}
			}
		}

		/// <summary>
		/// Handles a tile's RemoveFromCollection event by dropping the first attached tile with
		/// that identifier; detached tiles and unknown identifiers are left alone.
		/// </summary>
		private void RemoveFromCollection(Guid guid)
		{
			DataButtonCollection button = null;

			for (int i = 0; i < _tableCollection.Count; i++)
			{
				if (_tableCollection[i].UniqueIdentifier == guid)
				{
					button = _tableCollection[i];
					break;
				}
			}
			if (button != null)
			{
				_tableCollection.Remove(button);
			}
		}

		/// <summary>
		/// Deletes the tile that owns the delete button. The point passed to DeleteMe has x equal
		/// to minus half the tile's footprint (the data grid width when it has children, 235
		/// otherwise) and y at the pointer, so a leaf gives (-117.5, y).
		/// </summary>
		private void _deleteButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!((DeleteButton)sender).IsActive)
			{
				return;
			}
			Point relativePoint = e.GetPosition(_discoverySpace);
			Point screenPoint = new Point(relativePoint.X, e.GetPosition(_discoverySpace).Y);
			DataButtonCollection button = (DataButtonCollection)((Canvas)((DeleteButton)sender).Parent).Parent;
			double width = _objectWidth;
			if (button.HasChildren)
			{
				button.DataGrid.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
				width = button.DataGrid.DesiredSize.Width;
			}
			Point newPoint = new Point(0 - (width / 2), screenPoint.Y);
			DeleteMe(button, newPoint);
		}

		/// <summary>
		/// Makes a detached copy instead of moving the tile. The copy takes the source's role,
		/// brushes, display preference, tooltip, Level, ParentGuid, SyncInformation and record
		/// start point, but gets a new identifier and goes into _detachedCollection, not
		/// _tableCollection. Per-button state in _buttonCache is copied by index, and any failure
		/// there is swallowed while the copy is kept.
		/// </summary>
		private void _detachButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!((DetachButton)sender).IsActive)
			{
				return;
			}

			
			DataButtonCollection newButtonCollection = new DataButtonCollection();
			DataButtonCollection sourceCollection = (DataButtonCollection)((Canvas)((DetachButton)sender).Parent).Parent;
			newButtonCollection.Width = _objectWidth;
			newButtonCollection.Height = _objectHeight;
			newButtonCollection.ButtonKind = sourceCollection.ButtonKind;
			newButtonCollection.BasicBrush = sourceCollection.BasicBrush;
			newButtonCollection.MouseOverBrush = sourceCollection.MouseOverBrush;
			newButtonCollection.TextBrush = sourceCollection.TextBrush;
			newButtonCollection.UniqueIdentifier = Guid.NewGuid();
			newButtonCollection.DisplayPreference = sourceCollection.DisplayPreference;
			newButtonCollection.ToolTip = sourceCollection.ToolTip;
			newButtonCollection.Level = sourceCollection.Level;
			newButtonCollection.ParentGuid = sourceCollection.ParentGuid;
			newButtonCollection.IsDetached = true;
			newButtonCollection.SyncInformation = sourceCollection.SyncInformation;
			newButtonCollection.CurrentRecordStartPoint = sourceCollection.CurrentRecordStartPoint;
			try
			{
				for (int i = 0; i < newButtonCollection._buttonCache.Count; i++)
				{
					newButtonCollection._buttonCache[i].ZOrder = sourceCollection._buttonCache[i].ZOrder;
					newButtonCollection._buttonCache[i].IsFirst = sourceCollection._buttonCache[i].IsFirst;
					newButtonCollection._buttonCache[i].IsLast = sourceCollection._buttonCache[i].IsLast;
					newButtonCollection._buttonCache[i].Visibility = sourceCollection._buttonCache[i].Visibility;
					newButtonCollection.SetZOrder(newButtonCollection._buttonCache[i]);
				}
			}
			catch
			{
			}

			_detachedCollection.Add(newButtonCollection);

			// Detach, search and double-click are not wired on the copy.
			newButtonCollection._deleteButton.MouseDown += new MouseButtonEventHandler(_deleteButton_MouseDown);
			newButtonCollection.RemoveFromCollection += new DataButtonCollection.RemoveFromCollectionHandler(RemoveFromCollection);
			newButtonCollection._configureButton.MouseDown += new MouseButtonEventHandler(_configureButton_MouseDown);
			newButtonCollection._expandButton.MouseDown += new MouseButtonEventHandler(_expandButton_MouseDown);

			DetachThis(newButtonCollection);

		}

		/// <summary>
		/// Expands a tile one level. For an attached, non-overridden primary it first calls
		/// Refresh. Placed, overridden and unset tiles stop there. Without a valid registration,
		/// tiles at Level 2 or deeper stop with a message, which allows levels 0 to 2. Otherwise
		/// the counts are queried, the tile is laid out inside its spawning tile's data grid, its
		/// references are filtered on its active row, and the host receives the new half-width.
		/// </summary>
		private void buttonCollection_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			Point relativePoint = e.GetPosition(_discoverySpace);
			Point screenPoint =
				new Point(relativePoint.X, e.GetPosition(_discoverySpace).Y);

			DataButtonCollection buttonCollection = (DataButtonCollection)sender;
			
			if (buttonCollection.ButtonKind == DataButtonCollection.ButtonType.Primary && !buttonCollection.IsDetached && !buttonCollection.IsOverride)
			{
				buttonCollection.Refresh();
			}

			if (buttonCollection.IsPlaced)
			{
				return;
			}

			if(buttonCollection.IsOverride)
			{
				return;
			}

			if (!buttonCollection.IsSet)
			{
				return;
			}

			if (!CheckRegistrationKey() && buttonCollection.Level >= 2)
			{
				MessageBox.Show("The trial version of Sql Scout will not allow you to discover to a level deeper than three levels. Please register to remove this limitation.", "Trial Version Limitation Exceeded", MessageBoxButton.OK, MessageBoxImage.Information);
				try
				{
					ActivateBuy();
				}
				catch
				{
				}
				return;
			}
			

			Mouse.OverrideCursor = Cursors.AppStarting;

			// The counts are re-read on each expansion attempt, since an attempt that found no
			// references leaves the tile unplaced.
			int childCount = GetChildReferenceCount(buttonCollection.ObjectId);
			int parentCount = GetParentReferenceCount(buttonCollection.ObjectId);
			buttonCollection.ParentCount = parentCount;
			buttonCollection.ChildCount = childCount;

			for (int i = 0; i < _tableCollection.Count; i++)
			{
				if (_tableCollection[i].UniqueIdentifier == buttonCollection.ParentGuid)
				{
					// The expanded tile takes the basic and mouse-over brushes of the tile it came
					// from; its text brush is left as it was.
					buttonCollection.BasicBrush = _tableCollection[i].BasicBrush;
					buttonCollection.MouseOverBrush = _tableCollection[i].MouseOverBrush;
					
					// The spawning tile's DataGrid is the grid that holds this tile, so the new
					// connector and data rows go there, in this tile's column.
					CalculateLayout(buttonCollection, _tableCollection[i].DataGrid);

					ActiveRecordChanged(buttonCollection);
					// Removing first keeps a single subscription: delegates for the same method
					// and target compare equal, so -= drops an earlier one and repeated expansions
					// do not stack handlers.
					buttonCollection.ActiveRecordChanged -= new DataButtonCollection.ActiveRecordChangedHandler(ActiveRecordChanged);
					buttonCollection.ActiveRecordChanged += new DataButtonCollection.ActiveRecordChangedHandler(ActiveRecordChanged);
					
					break;
				}
			}

			Mouse.OverrideCursor = null;

			try
			{
				double width = _objectWidth;
				if (buttonCollection.HasChildren)
				{
					buttonCollection.DataGrid.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
					width = buttonCollection.DataGrid.DesiredSize.Width;
				}
				// x is half the new footprint: a data grid measuring 705 gives 352.5, and a tile
				// without children gives 117.5. Exceptions from the measure or from TheSizeChanged
				// are swallowed.
				Point newPoint = new Point(width / 2, screenPoint.Y);
				TheSizeChanged(newPoint);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Filters the tiles spawned by sender on its active row. Each reference row gives a key
		/// column number on each side and the other table's id. Consecutive rows for the same table
		/// form one composite key, so that tile gets an IntegrityClause of ' WHERE [col] =  value'
		/// followed by ' AND [col] =  value' parts. Text, DateTime and Guid values are quoted, with
		/// embedded single quotes doubled. Errors from either pass end in one message box.
		/// </summary>
		private void ActiveRecordChanged(DataButtonCollection sender)
		{
			Mouse.OverrideCursor = Cursors.AppStarting;
			
			string clause = String.Empty;
			bool hadSingleQuote = false;

			try
			{
				DataRow row = sender.ActiveRow;
				
				DataTable parentReferences = new DataTable();
				
				#region Parent Table Logic

				try
				{
					parentReferences = GetParentReferences(sender.ObjectId);

					// With no active row, both reference queries still run but no clause is
					// written.
					if (row != null)
					{
						int rKeyId = int.MinValue;

						for (int i = 0; i < parentReferences.Rows.Count; i++)
						{
							// fkey is a 1-based column number in sender's table and indexes the
							// active row minus one, so the row's columns must follow table order:
							// fkey 3 reads row[2]. rkey is a column number in the parent table,
							// turned into a name by GetColumnName.
							int myColumn = int.Parse(parentReferences.Rows[i]["fkey"].ToString());
							int rColumn = int.Parse(parentReferences.Rows[i]["rkey"].ToString());

							Type t = row.Table.Columns[myColumn - 1].DataType;
							string s = InvariantText(row[myColumn - 1]);

							// A new rkeyid starts a clause with WHERE, and the same rkeyid as the
							// previous row appends an AND part. Rows for one table therefore need
							// to be adjacent: if an id returns after a different one, a fresh
							// WHERE replaces what was built.
							if (rKeyId != int.Parse(parentReferences.Rows[i]["rkeyid"].ToString()))
							{
								rKeyId = int.Parse(parentReferences.Rows[i]["rkeyid"].ToString());

								if (s != "")
								{
									if (t == typeof(string) || t == typeof(DateTime) || t == typeof(Guid))
									{
										if (s.IndexOf("'") >= 0 && s.Length > 0)
										{
											hadSingleQuote = true;
											s = s.Replace("'", "''");
										}
										// A text value it's becomes 'it''s'; numbers stay bare, so
										// a value of 12 gives ' WHERE [Id] =  12' for a column
										// named Id.
										s = "'" + s + "'";
									}
									string parentName = GetColumnName(rKeyId, rColumn);


									clause = " WHERE " + QuoteIdentifier(parentName) + " =  " + s;


									// Only the first Parent tile with this object id that sender
									// spawned receives the clause.
									for (int j = 0; j < _tableCollection.Count; j++)
									{
										if (_tableCollection[j].ButtonKind == DataButtonCollection.ButtonType.Parent && _tableCollection[j].ObjectId == rKeyId && _tableCollection[j].ParentGuid == sender.UniqueIdentifier)
										{
											ObjectInfo obInfo = _tableCollection[j].SyncInformation;
											obInfo.IntegrityClause = clause;
											_tableCollection[j].SyncInformation = obInfo;
											break;
										}
									}
								}
								else
								{
									for (int j = 0; j < _tableCollection.Count; j++)
									{
										if (_tableCollection[j].ButtonKind == DataButtonCollection.ButtonType.Parent && _tableCollection[j].ObjectId == rKeyId && _tableCollection[j].ParentGuid == sender.UniqueIdentifier)
										{
											ObjectInfo obInfo = _tableCollection[j].SyncInformation;
											// For an empty key value, including DBNull through
											// InvariantText, the tile's OverRide is set to its
											// current SyncInformation and its clause is left
											// unchanged.
											_tableCollection[j].OverRide = obInfo;
											break;
										}
									}
								}

							}
							else
							{
								if (s != "")
								{
									if (t == typeof(string) || t == typeof(DateTime) || t == typeof(Guid))
									{
										if (s.IndexOf("'") >= 0 && s.Length > 0)
										{
											hadSingleQuote = true;
											s = s.Replace("'", "''");
										}
										s = "'" + s + "'";
									}
									string parentName = GetColumnName(rKeyId, rColumn);
									clause = " AND " + QuoteIdentifier(parentName) + " =  " + s;

									for (int j = 0; j < _tableCollection.Count; j++)
									{
										if (_tableCollection[j].ButtonKind == DataButtonCollection.ButtonType.Parent && _tableCollection[j].ObjectId == rKeyId && _tableCollection[j].ParentGuid == sender.UniqueIdentifier)
										{
											ObjectInfo obInfo = _tableCollection[j].SyncInformation;
											obInfo.IntegrityClause += clause;
											_tableCollection[j].SyncInformation = obInfo;
											break;
										}
									}

								}
								else
								{
									for (int j = 0; j < _tableCollection.Count; j++)
									{
										if (_tableCollection[j].ButtonKind == DataButtonCollection.ButtonType.Parent && _tableCollection[j].ObjectId == rKeyId && _tableCollection[j].ParentGuid == sender.UniqueIdentifier)
										{
											ObjectInfo obInfo = _tableCollection[j].SyncInformation;
											_tableCollection[j].OverRide = obInfo;
											break;
										}
									}
								}
							}
						}
					}
				}
				catch (Exception exc)
				{
					throw exc;
				}
				finally
				{
					parentReferences.Dispose();
				}
				#endregion

				DataTable childReferences = new DataTable();

				#region Child Table Logic

				try
				{
					childReferences = GetChildReferences(sender.ObjectId);

					if (row != null)
					{
						int fKeyId = int.MinValue;
						clause = String.Empty;

						for (int i = 0; i < childReferences.Rows.Count; i++)
						{
							int myColumn = int.Parse(childReferences.Rows[i]["fkey"].ToString());
							int rColumn = int.Parse(childReferences.Rows[i]["rkey"].ToString());

							// On the child side the roles swap: the value comes from sender's
							// column rkey (rkey 2 reads row[1]), and the column name comes from
							// column fkey of the child table.
							Type t = row.Table.Columns[rColumn - 1].DataType;
							string s = InvariantText(row[rColumn - 1]);

							// Uses the same WHERE-then-AND grouping, keyed by fkeyid, with the
							// same adjacency requirement.
							if (fKeyId != int.Parse(childReferences.Rows[i]["fkeyid"].ToString()))
							{
								fKeyId = int.Parse(childReferences.Rows[i]["fkeyid"].ToString());

								if (s != "")
								{
									if (t == typeof(string) || t == typeof(DateTime) || t == typeof(Guid))
									{
										if (s.IndexOf("'") >= 0 && s.Length > 0)
										{
											hadSingleQuote = true;
											s = s.Replace("'", "''");
										}
										s = "'" + s + "'";
									}
									string childName = GetColumnName(fKeyId, myColumn);
									
									clause = " WHERE " + QuoteIdentifier(childName) + " =  " + s;

									for (int j = 0; j < _tableCollection.Count; j++)
									{
										if (_tableCollection[j].ButtonKind == DataButtonCollection.ButtonType.Child && _tableCollection[j].ObjectId == fKeyId && _tableCollection[j].ParentGuid == sender.UniqueIdentifier)
										{
											ObjectInfo obInfo = _tableCollection[j].SyncInformation;
											obInfo.IntegrityClause = clause;
											_tableCollection[j].SyncInformation = obInfo;
											
											break;
										}
									}
								}
								else
								{
									for (int j = 0; j < _tableCollection.Count; j++)
									{
										if (_tableCollection[j].ButtonKind == DataButtonCollection.ButtonType.Child && _tableCollection[j].ObjectId == fKeyId && _tableCollection[j].ParentGuid == sender.UniqueIdentifier)
										{
											ObjectInfo obInfo = _tableCollection[j].SyncInformation;
											_tableCollection[j].OverRide = obInfo;
											break;
										}
									}
								}

							}
							else if (s != "")
							{
								// Unlike the parent pass, an empty value on a later key part of
								// the same child table is skipped: the clause built so far stays
								// and no override is set.
								if (s != "")
								{
									if (t == typeof(string) || t == typeof(DateTime) || t == typeof(Guid))
									{
										if (s.IndexOf("'") >= 0 && s.Length > 0)
										{
											hadSingleQuote = true;
											s = s.Replace("'", "''");
										}
										s = "'" + s + "'";
									}
									string childName = GetColumnName(fKeyId, myColumn);
									clause = " AND " + QuoteIdentifier(childName) + " =  " + s;

									for (int j = 0; j < _tableCollection.Count; j++)
									{
										if (_tableCollection[j].ButtonKind == DataButtonCollection.ButtonType.Child && _tableCollection[j].ObjectId == fKeyId && _tableCollection[j].ParentGuid == sender.UniqueIdentifier)
										{
											ObjectInfo obInfo = _tableCollection[j].SyncInformation;
											obInfo.IntegrityClause += clause;
											_tableCollection[j].SyncInformation = obInfo;
											
											break;
										}
									}

								}
							}
						}
					}
				}
				catch (Exception exc)
				{
					throw exc;
				}
				finally
				{
					childReferences.Dispose();
				}
				#endregion
			}
			catch (Exception exc)
			{
				// Exceptions from either pass, rethrown by the inner catch blocks, arrive here as
				// one message naming the table, and the cursor is reset afterwards.
				MessageBox.Show("The tables related to " + sender.QualifiedName + " could not be filtered on its active record:\r" + exc.Message, sender.DisplayName, MessageBoxButton.OK, MessageBoxImage.Hand);
			}
			Mouse.OverrideCursor = null;
		}
		#endregion
		#endregion
	}
}
