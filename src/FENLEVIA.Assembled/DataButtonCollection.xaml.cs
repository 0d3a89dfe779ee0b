/*
 * Shows the rows of one database table as a diagonal stack of up to five record cards, with
 * function buttons around the stack for paging, cycling, minimising, restoring and configuring. A
 * load starts from SyncInformation, AsyncInformation or OverRide: each stores the table names and
 * clauses, fills _dataCache through DataFactory, then runs SetData, SetButtons, SetFunctions and
 * SetRecordBar in that order. SetData lays the cards out from _currentRecordStartPoint and widens
 * the column offsets, SetButtons marks the front and back cards, SetFunctions enables buttons and
 * moves them to the widened columns, and SetRecordBar writes the position text. The next and
 * previous handlers rotate card z-indexes instead of reloading, and ActiveRow plus
 * ActiveRecordChanged report which row is in front. During an asynchronous load _dataCache is
 * shared with a worker thread under _lockObject.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FENLEVIA.Common;
using FENLEVIA.DataAccess;
using FENLEVIA.Dialogs;
using FENLEVIA.Structs;

namespace FENLEVIA.Assembled
{
	/// <summary>
	/// Interaction logic for DataButtonCollection.xaml
	/// </summary>
	public partial class DataButtonCollection
	{
        #region Declares
		/// <summary>
		/// Grid whose DataButtonCollection children are torn down together with this one, each
		/// reported through RemoveFromCollection first; Teardown clears and nulls it.
		/// </summary>
		private Grid _dataGrid = new Grid();
		/// <summary>
		/// Grid exposed through ConnectorGrid; Teardown clears and nulls it.
		/// </summary>
		private Grid _connectorGrid = new Grid();
		#endregion

        #region Enums
		/// <summary>
		/// Kind of collection. Primary marks every card as primary, keeps the delete button off
		/// while attached and leaves search enabled before any data is set; Parent, the default,
		/// and Child are treated alike in this class.
		/// </summary>
		public enum ButtonType
		{
			Primary,
			Parent,
			Child
		}
		#endregion

        #region Workspace Declares
		private ButtonType _buttonKind = ButtonType.Parent;
		/// <summary>
		/// The eleven function buttons in constructor order, hidden and shown together by minimise
		/// and restore and removed from the workspace in Teardown.
		/// </summary>
		private List<UserControl> _functionCache = new List<UserControl>();
		/// <summary>
		/// Brushes assigned to every card by SetButtonColor and SetButtons.
		/// </summary>
		private Brush _basicBrush = Brushes.DarkBlue;
		private Brush _mouseOverBrush = Brushes.Black;
		private Brush _textBrush = Brushes.White;
		/// <summary>
		/// Ordinals of the columns chosen for display on the cards, rebuilt by the CompactDisplay
		/// setter and handed to each card that SetData fills.
		/// </summary>
		private List<int> _displayPreference = new List<int>();
		private CompactDisplayInfo _compact = new CompactDisplayInfo();
        
		/// <summary>
		/// Pixel step between stacked cards; each extra card also pushes the record bar down and
		/// the movable function columns right by this amount.
		/// </summary>
		private const double _offset = 3;
		/// <summary>
		/// Canvas.Left values that mark function buttons in the movable columns; SetFunctions moves
		/// any child sitting exactly at one of them to the matching current value. Example: with
		/// five cards the second column moves from 151 to 166.
		/// </summary>
		private const double _secondColumnDefault = 151;
		private const double _thirdColumnDefault = 171;
		private const double _fourthColumnDefault = 191;
		private const double _buttonLeftPosition = 24;
		/// <summary>
		/// Cards per page and the step of the more and less buttons; SetData stops filling once
		/// five cards, card 0 included, show rows.
		/// </summary>
		private const int _maxButtonCount = 5;
		/// <summary>
		/// Resting length of _verticalDown, restored by RestoreVerticalDown.
		/// </summary>
		private const double _gutter = 10;
		/// <summary>
		/// Normal control size, restored when the configuration screen is removed and, for the
		/// height, by RestoreVerticalDown.
		/// </summary>
		private const double _objectWidth = 235;
		private const double _objectHeight = 155;
		private const double _horizontalHeight = 5;

		private string _schemaName = string.Empty;
		private string _displayName = "No table selected";
		private string _qualifiedName = string.Empty;
		private string _tableName = string.Empty;

		/// <summary>
		/// Current column positions; equal to the defaults until SetData shifts them by _offset per
		/// visible card, and reset to the defaults whenever no data is shown.
		/// </summary>
		private double _secondColumnCurrent = _secondColumnDefault;
		private double _thirdColumnCurrent = _thirdColumnDefault;
		private double _fourthColumnCurrent = _fourthColumnDefault;
		/// <summary>
		/// Worker thread started by each AsyncInformation assignment to run GetDataCacheAsync.
		/// </summary>
		private Thread _dataThread;
		/// <summary>
		/// Passed to the data layer as the row count argument of RetrieveUserTable for normal
		/// loads.
		/// </summary>
		private int _numberOfRecordsToRetrieve = 50;
		private string _whereClause = String.Empty;
		private Guid _guid;
		private Guid _parentGuid;
        /// <summary>
        /// Guards _dataCache between the worker thread that assigns DataCache and the UI-thread
        /// fill in SetData.
        /// </summary>
        private object _lockObject = new object();
		/// <summary>
		/// Top of the record bar and the more and less buttons before the per-card shift; changing
		/// OriginalTop moves everything by the difference.
		/// </summary>
		private double _originalTop = 115;
		/// <summary>
		/// Top of card 0; card i sits 3 * i pixels lower and further right.
		/// </summary>
		private double _buttonTopPosition = 30;

		private DisplayConfigurationScreen _configScreen;
		private int _parentCount;
		private int _childCount;
		private double _top;
		private double _left;
		private int _zOrder;
		/// <summary>
		/// Index in _dataCache of the row on card 0, the start of the current page; the more and
		/// less buttons step it by 5.
		/// </summary>
		private int _currentRecordStartPoint;
		private bool _isExpanded;
		private bool _isMinimised;
		/// <summary>
		/// While true SetFunctions changes nothing; the restore handler clears it.
		/// </summary>
		private bool _isPassThrough;
		private bool _isDetached;
		/// <summary>
		/// Index in _buttonCache of the card drawn in front; the next and previous handlers move it
		/// and SetData resets it to 0.
		/// </summary>
		private int _topRecord;
		/// <summary>
		/// Set by the more button; once true, SetData no longer adds cards to the workspace.
		/// </summary>
		private bool _hasNext;
		/// <summary>
		/// Count shown by the record bar; the loads store the count query result, but SetData
		/// replaces it with the number of cached rows.
		/// </summary>
		private int _recordCount;
		private bool _isPlaced;
		private int _level;
		/// <summary>
		/// True once DataCache has received at least one row; every new table assignment clears it,
		/// and while false SetData shows the 'No Data' state.
		/// </summary>
		protected bool _isSet;
		protected int _objectId;
		protected bool _isBigScreen;
		protected internal bool _isPinned;
		protected internal bool _isOverride;
		protected internal DataRow _activeRow;
		protected string _integrityClause = string.Empty;
		/// <summary>
		/// Rows of the current table, read by SetData under _lockObject.
		/// </summary>
		protected internal DataTable _dataCache = new DataTable();
		protected internal ObjectInfo _objectInfo = new ObjectInfo("", "", "", "", "", int.MinValue);
		protected internal ObjectInfo _overRide = new ObjectInfo("", "", "", "", "", int.MinValue);
		/// <summary>
		/// Record cards in stack order; index 0 is _core0 from the markup, added in the
		/// constructor, and SetData appends more on the first page when rows outnumber the cards.
		/// </summary>
		protected internal List<DataButtonCore> _buttonCache = new List<DataButtonCore>();
        #endregion

        #region Properties
		/// <summary>
		/// Setting it pins or unpins every card as well; SetFunctions keeps the detach button off
		/// while attached and pinned.
		/// </summary>
		protected internal bool IsPinned
        {
            get { return _isPinned; }
            set
            {
                _isPinned = value;
                for (int i = 0; i < _buttonCache.Count; i++)
                {
                    _buttonCache[i].IsPinned = value;
                }
            }
        }
		/// <summary>
		/// Setting it jumps to a new page: SetData relays the cards from that row and SetButtons
		/// remarks front and back; any exception during the rebuild is swallowed.
		/// </summary>
		protected internal int CurrentRecordStartPoint
		{
			get { return _currentRecordStartPoint; }
			set
			{
				try
				{
					_currentRecordStartPoint = value;
					SetData();
					SetButtons();
				}
				catch
				{
				}
			}
		}
		
		internal bool IsBigScreen
		{
			get { return _isBigScreen; }
		}
		/// <summary>
		/// A non-null screen enlarges the control to 600 by 477, places the screen at the top left
		/// above every other child and extends the vertical connectors; null is stored without
		/// removing anything, and RemoveConfigurationScreen undoes the layout.
		/// </summary>
		internal DisplayConfigurationScreen ConfigurationScreen
		{
			get { return _configScreen; }
			set
			{
				_configScreen = value;
				if (_configScreen != null)
				{
					_isBigScreen = true;
					_workSpace.Children.Add(_configScreen);
					Canvas.SetLeft(_configScreen, 0);
					Canvas.SetTop(_configScreen, 0);
					System.Windows.Controls.Panel.SetZIndex(_configScreen, int.MaxValue);
					Width = 600;
					Height = 477;
					Canvas.SetLeft(_verticalUp, 295);
					_workSpace.Height = 477;
					AdjustVerticalDown(337);
				}
			}
		}
		/// <summary>
		/// The getter fills an empty _compact from a row and marks as selected exactly the entries
		/// whose Ordinal appears in card 0's DisplayPreferences, so it needs at least one card in
		/// _buttonCache.
		/// </summary>
		internal CompactDisplayInfo CompactDisplay
		{
			get
			{
				if (_compact == null)
				{
					_compact = new CompactDisplayInfo();
				}
				if (_compact.Count == 0)
				{
					// Row fallbacks: the active row first, then the first cached row, then a new
					// blank row from the table schema; each later one is tried only when the
					// assignment before it throws.
					try
					{
						_compact.Cache = ActiveRow;
					}
					catch
					{
						try
						{
							_compact.Cache = _dataCache.Rows[0];
						}
						catch
						{
							_compact.Cache = _dataCache.NewRow();
						}
					}
				}
				// Selection is rebuilt from scratch, so only ordinals that card 0 currently holds
				// end up selected.
				for (int i = 0; i < _compact.Count; i++)
				{
					_compact[i].IsSelected = false;
				}
				for (int i = 0; i < _buttonCache[0].DisplayPreferences.Count; i++)
				{
					for (int j = 0; j < _compact.Count; j++)
					{
						if (_compact[j].Ordinal == _buttonCache[0].DisplayPreferences[i])
						{
							_compact[j].IsSelected = true;
							break;
						}
					}
				}
				return _compact;
			}
			// The setter turns the selected entries into a new _displayPreference list, passes it
			// to every card, then re-marks selection from card 0 just as the getter does.
			set
			{
				_compact = value;
				if (_compact == null)
				{
					_compact = new CompactDisplayInfo();
				}
				if (_compact.Count == 0)
				{
					try
					{
						_compact.Cache = ActiveRow;
					}
					catch
					{
						try
						{
							_compact.Cache = _dataCache.Rows[0];
						}
						catch
						{
							_compact.Cache = _dataCache.NewRow();
						}
					}
				}
				// Example: entries with ordinals 0, 2 and 5 where 2 and 5 are selected give the
				// list [2, 5].
				_displayPreference = new List<int>();
				for (int i = 0; i < _compact.Count; i++)
				{
					if (_compact[i].IsSelected)
					{
						_displayPreference.Add(_compact[i].Ordinal);
					}
				}
				for (int i = 0; i < _buttonCache.Count; i++)
				{
					_buttonCache[i].DisplayPreferences = _displayPreference;
				}
				for (int i = 0; i < _compact.Count; i++)
				{
					_compact[i].IsSelected = false;
				}
				for (int i = 0; i < _buttonCache[0].DisplayPreferences.Count; i++)
				{
					for (int j = 0; j < _compact.Count; j++)
					{
						if (_compact[j].Ordinal == _buttonCache[0].DisplayPreferences[i])
						{
							_compact[j].IsSelected = true;
							break;
						}
					}
				}
			}
		}
		internal bool IsDetached
		{
			get { return _isDetached; }
			set
			{
				_isDetached = value;
				SetFunctions();
			}
		}
		internal bool HasChildren
		{
			get { return (_parentCount + _childCount > 0); }
		}

		/// <summary>
		/// Moving the base top shifts every non-card child by the difference and restacks the
		/// cards. Example: going from 115 to 140 moves each other child down 25 and, with
		/// _buttonTopPosition growing from 30 to 55, puts card i at 55 + 3 * i.
		/// </summary>
		internal double OriginalTop
		{
			get { return _originalTop; }
			set
			{
				double currentTop = value;
				double delta = currentTop - _originalTop;
				_originalTop = currentTop;
				_buttonTopPosition += delta;
				foreach (UIElement element in _workSpace.Children)
				{
					// Cards are skipped here because they are repositioned from _buttonTopPosition
					// below.
					if (element.GetType() != typeof(DataButtonCore))
					{
						Canvas.SetTop(element, Canvas.GetTop(element) + delta);
					}
				}
				for (int i = 0; i < _buttonCache.Count; i++)
				{
					Canvas.SetTop(_buttonCache[i], _buttonTopPosition + _offset * i); 
				}
			}
		}
		internal Grid ConnectorGrid
		{
			get { return _connectorGrid; }
			set { _connectorGrid = value; }
		}
		internal Grid DataGrid
		{
			get { return _dataGrid; }
			set { _dataGrid = value; }
		}
		internal List<int> DisplayPreference
		{
			get { return _displayPreference; }
			set { _displayPreference = value; }
		}
		
		internal bool IsOverride
		{
			get { return _isOverride; }
		}
		internal int ParentCount
		{
			get { return _parentCount; }
			set { _parentCount = value; }
		}
		internal int ChildCount
		{
			get { return _childCount; }
			set { _childCount = value; }
		}
		internal Canvas WorkSpace
		{
			get { return _workSpace; }
			set { _workSpace = value; }
		}
		/// <summary>
		/// Shows a table without its clauses: cards switch to override mode, the where and
		/// integrity clauses are cleared, names are rebuilt, the column selection is reset and
		/// GetDataCacheOverride loads on the calling thread.
		/// </summary>
		internal ObjectInfo OverRide
		{
			get { return _overRide; }
			set
			{
				_overRide = value;
				for (int i = 0; i < _buttonCache.Count; i++)
				{
					_buttonCache[i].OverRide = true;
				}
				_isSet = false;
				_whereClause = String.Empty;
				_integrityClause = String.Empty;
				// Example: schema dbo and table Orders give [dbo].[Orders].
				_qualifiedName = string.Format("[{0}].[{1}]", value.SchemaName, value.TableName);
				// Names longer than 30 characters are cut to 27 plus an ellipsis, so the title
				// never exceeds 30 characters; the tooltip keeps the full name.
				_displayName = value.DisplayName.Length <= 30
							   ? value.DisplayName
							   : value.DisplayName.Substring(0, 27) + "...";
				ButtonTitle.ToolTip = value.DisplayName;
				ButtonTitle.Content = _displayName;
				_tableName = value.TableName;
				_objectId = value.ObjectId;
				_schemaName = value.SchemaName;
				_isOverride = true;
				// Goes through the CompactDisplay setter, which refills the empty info from the
				// current row and resets the display preferences.
				CompactDisplay = new CompactDisplayInfo();
				GetDataCacheOverride();
			}
		}
		internal bool IsSet
		{
			get { return _isSet; }
			set { _isSet = value; }
		}

		/// <summary>
		/// Each brush setter repaints every card at once through SetButtonColor.
		/// </summary>
		internal Brush BasicBrush
		{
			get { return _basicBrush; }
			set
			{
				_basicBrush = value;
				SetButtonColor();
			}
		}
		internal Brush MouseOverBrush
		{
			get { return _mouseOverBrush; }
			set
			{
				_mouseOverBrush = value;
				SetButtonColor();
			}
		}
		internal Brush TextBrush
		{
			get { return _textBrush; }
			set
			{
				_textBrush = value;
				SetButtonColor();
			}
		}
		internal int Level
		{
			get { return _level; }
			set { _level = value; }
		}
		internal Guid ParentGuid
		{
			get { return _parentGuid; }
			set { _parentGuid = value; }
		}
		internal bool IsPlaced
		{
			get { return _isPlaced; }
			set { _isPlaced = value; }
		}

		internal string SchemaName
		{
			get { return _schemaName; }
			set { _schemaName = value; }
		}
		internal string IntegrityClause
		{
			get { return _integrityClause; }
			set { _integrityClause = value; }
		}
		internal string QualifiedName
		{
			get { return _qualifiedName; }
			set { _qualifiedName = value; }
		}
		internal string TableName
		{
			get { return _tableName; }
			set { _tableName = value; }
		}
		internal string DisplayName
		{
			get { return _displayName; }
		}
		internal int ObjectId
		{
			get { return _objectId; }
			set { _objectId = value; }
		}
		internal Guid UniqueIdentifier
		{
			get { return _guid; }
			set { _guid = value; }
		}
		internal double Top
		{
			get { return _top; }
			set { _top = value; }
		}
		internal double Left
		{
			get { return _left; }
			set { _left = value; }
		}
		internal int ZOrder
		{
			get { return _zOrder; }
			set { _zOrder = value; }
		}
		internal string WhereClause
		{
			get { return _whereClause; }
			set { _whereClause = value; }
		}

		/// <summary>
		/// Raised with this collection whenever the front row changes, by SetData and by the next
		/// and previous handlers; handler exceptions are swallowed at each raise.
		/// </summary>
		public event ActiveRecordChangedHandler ActiveRecordChanged;
		public delegate void ActiveRecordChangedHandler(DataButtonCollection sender);
        /// <summary>
        /// Raised in Teardown with the identifier of each nested collection before it is torn down.
        /// </summary>
        public event RemoveFromCollectionHandler RemoveFromCollection;
        public delegate void RemoveFromCollectionHandler(Guid guid);

		/// <summary>
		/// In big-screen mode, setting the row replaces the ExpandedViewScreen inside the first
		/// DisplayConfigurationScreen child with a new one showing the row; if that screen holds no
		/// ExpandedViewScreen nothing changes.
		/// </summary>
		internal DataRow ActiveRow
		{
			get { return _activeRow; }
			set
			{
				_activeRow = value;
				if (_isBigScreen)
				{
					for (int i = 0; i < _workSpace.Children.Count; i++)
					{
						if (_workSpace.Children[i].GetType() == typeof(DisplayConfigurationScreen))
						{
							ExpandedViewScreen content =
								(ExpandedViewScreen)((DisplayConfigurationScreen)_workSpace.Children[i]).GetMainUI(typeof(ExpandedViewScreen));
							if (content == null)
							{
								break;
							}
							((DisplayConfigurationScreen) _workSpace.Children[i]).RemoveMainControl(content);
							content = new ExpandedViewScreen();
							content.Cache = value;
							((DisplayConfigurationScreen) _workSpace.Children[i]).PlaceMainUI(content);
							break;
						}
					}
				}
			}
		}
		/// <summary>
		/// Loads a table on the calling thread: sets the active row to a blank one from the current
		/// cache's schema, leaves override mode, copies name and clauses from the info and runs
		/// GetDataCacheSync; _isSet is cleared first so an empty result shows 'No Data'.
		/// </summary>
		internal ObjectInfo SyncInformation
		{
			get { return _objectInfo; }
			set
			{
				_isSet = false;
				_activeRow = _dataCache.NewRow();
				for (int i = 0; i < _buttonCache.Count; i++)
				{
					_buttonCache[i].OverRide = false;
				}
				_objectInfo = value;
				_whereClause = value.WhereClause;
				_integrityClause = value.IntegrityClause;
				_qualifiedName = String.Concat("[", value.SchemaName, "].[", value.TableName, "]");
				_displayName = value.DisplayName.Length <= 30 ? value.DisplayName : value.DisplayName.Substring(0, 27) + "...";
				ButtonTitle.ToolTip = value.DisplayName;
				ButtonTitle.Content = _displayName;
				_tableName = value.TableName;
				_objectId = value.ObjectId;
				_schemaName = value.SchemaName;
				_isOverride = false;
				GetDataCacheSync();
			}
		}
		/// <summary>
		/// Same as SyncInformation except that the active row is left alone and the load runs on a
		/// new thread; the getter returns the same _objectInfo.
		/// </summary>
		internal ObjectInfo AsyncInformation
		{
			get { return _objectInfo; }
			set
			{
				_isSet = false;
				for (int i = 0; i < _buttonCache.Count; i++)
				{
					_buttonCache[i].OverRide = false;
				}
				_objectInfo = value;
				_whereClause = value.WhereClause;
				_integrityClause = value.IntegrityClause;
				_qualifiedName = String.Concat("[", value.SchemaName, "].[", value.TableName, "]");
				_displayName = value.DisplayName.Length <= 30 ? value.DisplayName : value.DisplayName.Substring(0, 27) + "...";
				ButtonTitle.ToolTip = value.DisplayName;
				ButtonTitle.Content = _displayName;
				_tableName = value.TableName;
				_objectId = value.ObjectId;
				_schemaName = value.SchemaName;
				_isOverride = false;
				_dataThread = new Thread(GetDataCacheAsync);
				_dataThread.Start();
			}
		}
		internal ButtonType ButtonKind
		{
			get { return _buttonKind; }
			set
			{
				_buttonKind = value;
				SetButtons();
			}
		}

		/// <summary>
		/// Reads and writes are serialized on _lockObject. A non-null table with rows sets _isSet
		/// and makes its first row active; a null or empty table leaves _isSet as it was, which the
		/// loaders clear beforehand.
		/// </summary>
		internal DataTable DataCache
		{
			get
			{
			    lock (_lockObject)
                {
				    return _dataCache;
			    }
			}
			set
			{
                lock (_lockObject)
                {
				    _dataCache = value;
				    if (value != null)
				    {
					    if (value.Rows.Count > 0)
					    {
						    _isSet = true;
						    ActiveRow = value.Rows[0];
					    }
				    }
                }
			}
		}

		#endregion

        #region Constructor
		/// <summary>
		/// Card 0 starts at z-index 0 and the function buttons get z-indexes 20 to 32, well above
		/// the cards; _core0 becomes the first entry of _buttonCache.
		/// </summary>
		public DataButtonCollection()
		{
			InitializeComponent();

			_core0.ZOrder = 0;
			System.Windows.Controls.Panel.SetZIndex(_core0, _core0.ZOrder);

			// Gaps of two after detach and previous leave expand at 23, mid at 24 and search at
			// 29; SetFunctions swaps expand and mid around these values.
			_configureButton.ZOrder = 20;
			_detachButton.ZOrder = _configureButton.ZOrder + 1;
			_expandButton.ZOrder = _detachButton.ZOrder + 2;
			_midButton.ZOrder = _expandButton.ZOrder + 1;
			_minimiseButton.ZOrder = _midButton.ZOrder + 1;
			_nextButton.ZOrder = _minimiseButton.ZOrder + 1;
			_previousButton.ZOrder = _nextButton.ZOrder + 1;
			_searchButton.ZOrder = _previousButton.ZOrder + 2;
			_moreButton.ZOrder = _searchButton.ZOrder + 1;
			_lessButton.ZOrder = _moreButton.ZOrder + 1;
			_deleteButton.ZOrder = _lessButton.ZOrder + 1;

			_moreButton.ToolTip = "Gets next set of records";
			_lessButton.ToolTip = "Gets previous set of records";

			_buttonCache.Add(_core0);
			System.Windows.Controls.Panel.SetZIndex(_configureButton, _configureButton.ZOrder);
			System.Windows.Controls.Panel.SetZIndex(_detachButton, _detachButton.ZOrder);
			System.Windows.Controls.Panel.SetZIndex(_expandButton, _expandButton.ZOrder);
			System.Windows.Controls.Panel.SetZIndex(_midButton, _midButton.ZOrder);
			System.Windows.Controls.Panel.SetZIndex(_minimiseButton, _minimiseButton.ZOrder);
			System.Windows.Controls.Panel.SetZIndex(_nextButton, _nextButton.ZOrder);
			System.Windows.Controls.Panel.SetZIndex(_previousButton, _previousButton.ZOrder);
			System.Windows.Controls.Panel.SetZIndex(_searchButton, _searchButton.ZOrder);
			System.Windows.Controls.Panel.SetZIndex(_moreButton, _moreButton.ZOrder);
			System.Windows.Controls.Panel.SetZIndex(_lessButton, _lessButton.ZOrder);
			System.Windows.Controls.Panel.SetZIndex(_deleteButton, _deleteButton.ZOrder);

			_functionCache.Add(_configureButton);
			_functionCache.Add(_detachButton);
			_functionCache.Add(_expandButton);
			_functionCache.Add(_midButton);
			_functionCache.Add(_minimiseButton);
			_functionCache.Add(_nextButton);
			_functionCache.Add(_previousButton);
			_functionCache.Add(_searchButton);
			_functionCache.Add(_moreButton);
			_functionCache.Add(_lessButton);
			_functionCache.Add(_deleteButton);


			// Each handler below returns at once when its button is inactive, so the IsActive
			// flags set by SetFunctions gate them.
			_midButton.MouseDown += _midButton_MouseDown;
			_minimiseButton.MouseDown += _minimiseButton_MouseDown;
			_nextButton.MouseDown += _nextButton_MouseDown;
			_previousButton.MouseDown += _previousButton_MouseDown;
			_moreButton.MouseDown += _moreButton_MouseDown;
			_lessButton.MouseDown += _lessButton_MouseDown;
		}
		#endregion

        #region Teardown
		/// <summary>
		/// Releases this collection and, depth first, every DataButtonCollection inside _dataGrid,
		/// raising RemoveFromCollection for each before tearing it down. Afterwards the grids,
		/// caches, preferences and workspace are null, so members that touch them would throw on
		/// this instance.
		/// </summary>
		public void Teardown()
		{
			foreach(UIElement child in _dataGrid.Children)
			{
				if (child is DataButtonCollection)
				{
                    var del = RemoveFromCollection;
                    if (del != null)
                    {
                        del(((DataButtonCollection)child).UniqueIdentifier);
                    }
					((DataButtonCollection)child).Teardown();
				}
			}
			_dataGrid.Children.Clear();
			_dataGrid.RowDefinitions.Clear();
			_dataGrid.ColumnDefinitions.Clear();
			_dataGrid = null;

			_connectorGrid.Children.Clear();
			_connectorGrid.RowDefinitions.Clear();
			_connectorGrid.ColumnDefinitions.Clear();
			_connectorGrid = null;

			foreach (DataButtonCore core in _buttonCache)
			{
				_workSpace.Children.Remove(core);
			}
			_buttonCache.Clear();
			_buttonCache = null;

			foreach (UserControl function in _functionCache)
			{
				_workSpace.Children.Remove(function);
			}
			_functionCache.Clear();
			_functionCache = null;

			_displayPreference = null;

			// ActiveRow is cleared while _workSpace still exists, because in big-screen mode the
			// setter walks the workspace children.
			ActiveRow = null;
			_dataCache.Dispose();
			_workSpace.Children.Clear();
			_workSpace = null;
		}
		#endregion

        #region Event Handlers
		/// <summary>
		/// Steps back one page of five rows and rebuilds; SetFunctions only activates the button
		/// while the page start is above 0.
		/// </summary>
		private void _lessButton_MouseDown(object sender, MouseButtonEventArgs e)
		{			
			if (!(_lessButton.IsActive))
			{
				return;
			}
			_currentRecordStartPoint -= _maxButtonCount;
			SetData();
			SetButtons();
		}
		/// <summary>
		/// Steps forward one page and sets _hasNext so the rebuild does not add cards to the
		/// workspace again. Example: with 12 cached rows pages start at 0, 5 and 10; at 10 the
		/// button is off because 10 + 5 is not below 12.
		/// </summary>
		private void _moreButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!(_moreButton.IsActive))
			{
				return;
			}
			_currentRecordStartPoint += _maxButtonCount;
			_hasNext = true;
			SetData();
			SetButtons();
		}
		/// <summary>
		/// Rotates the stack backwards: the visible card with the lowest z-index comes to the front
		/// and becomes the active row, and every other card sinks by one. The card just before it
		/// in _buttonCache, or the last visible card when it is card 0, becomes the back card.
		/// </summary>
		private void _previousButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!(_previousButton.IsActive))
			{
				return;
			}
			// Rotation needs loaded data and at least two rows.
			if (!_isSet || _dataCache.Rows.Count <= 1)
			{
				return;
			}
			int minZ = FindLowestZOrder();
			int maxZ = FindHighestZOrder();
			int penultimateRecord = int.MaxValue;
			for (int i = 0; i < _buttonCache.Count; i++)
			{
				if (_buttonCache[i].ZOrder == minZ)
				{
					System.Windows.Controls.Panel.SetZIndex(_buttonCache[i], maxZ);
					ActiveRow = _buttonCache[i].Cache;
					try
					{
                        var del = ActiveRecordChanged;
                        if (del != null)
                        {
                            del(this);
                        }
					}
					catch
					{
					}
					_buttonCache[i].ZOrder = maxZ;
					_buttonCache[i].IsFirst = true;
					_buttonCache[i].IsLast = false;
					_topRecord = i;
					penultimateRecord = i - 1;
				}
				else
				{
					_buttonCache[i].ZOrder -= 1;
					System.Windows.Controls.Panel.SetZIndex(_buttonCache[i], _buttonCache[i].ZOrder);
					_buttonCache[i].IsFirst = false;
					_buttonCache[i].IsLast = false;
				}
			}
			// Example: three visible cards with card 0 brought forward give index -1, which wraps
			// to card 2.
			if (penultimateRecord < 0)
			{
				penultimateRecord = GetVisibleButtonCount() - 1;
			}
			_buttonCache[penultimateRecord].IsLast = true;
			SetFunctions();
			SetRecordBar();
		}
		/// <summary>
		/// Rotates the stack forwards: the front visible card drops to the lowest z-index and
		/// becomes the back card, the other visible cards rise by one, and the card after it comes
		/// to the front. Example: z-indexes 2, 1, 0 on cards 0 to 2 become 0, 2, 1 and card 1
		/// becomes the active row.
		/// </summary>
		private void _nextButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!(_nextButton.IsActive))
			{
				return;
			}
			if (!_isSet || _dataCache.Rows.Count <= 1)
			{
				return;
			}
			int maxZ = FindHighestZOrder();
			int minZ = FindLowestZOrder();
			for (int i = 0; i < _buttonCache.Count; i++)
			{
				if (_buttonCache[i].ZOrder == maxZ && _buttonCache[i].Visibility == Visibility.Visible)
				{
					System.Windows.Controls.Panel.SetZIndex(_buttonCache[i], minZ);
					_buttonCache[i].ZOrder = minZ;
					_buttonCache[i].IsFirst = false;
					_buttonCache[i].IsLast = true;
					// The button is only active while _topRecord is below the last visible card,
					// so i + 1 names a visible card.
					_topRecord = i + 1;
				}
				else if (_buttonCache[i].Visibility == Visibility.Visible)
				{
					_buttonCache[i].ZOrder += 1;
					System.Windows.Controls.Panel.SetZIndex(_buttonCache[i], _buttonCache[i].ZOrder);
					_buttonCache[i].IsLast = false;
				}
			}
			_buttonCache[_topRecord].IsFirst = true;
			ActiveRow = _buttonCache[_topRecord].Cache;
			try
			{
                var del = ActiveRecordChanged;
                if (del != null)
                {
                    del(this);
                }
			}
			catch
			{
			}
			SetFunctions();
			SetRecordBar();
		}
		/// <summary>
		/// Hides every function button except RestoreButton entries, all cards and the record bar;
		/// for a RestoreButton entry _midButton is activated and moved to x = 115.
		/// </summary>
		private void _minimiseButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!_minimiseButton.IsActive)
			{
				return;
			}
			for (int i = 0; i < _functionCache.Count; i++)
			{
				if (_functionCache[i].GetType() == typeof(RestoreButton))
				{
					_midButton.IsActive = true;
					Canvas.SetLeft(_midButton, 115);
				}
				else
				{
					_functionCache[i].Visibility = Visibility.Hidden;
				}
			}
			for (int i = 0; i < _buttonCache.Count; i++)
			{
				_buttonCache[i].Visibility = Visibility.Hidden;
			}
			_recordBar.Visibility = Visibility.Hidden;
			_isMinimised = true;
		}
		/// <summary>
		/// Acts only after a minimise: shows the function buttons, cards and record bar again,
		/// returns the title and _midButton to their usual places, clears pass-through and rebuilds
		/// layout and button states.
		/// </summary>
		private void _midButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!_midButton.IsActive)
			{
				return;
			}
			if (_isMinimised)
			{
				for (int i = 0; i < _functionCache.Count; i++)
				{
					if (_functionCache[i].GetType() == typeof(RestoreButton))
					{
						_midButton.IsActive = false;
					}
					else
					{
						_functionCache[i].Visibility = Visibility.Visible;
					}
				}
				for (int i = 0; i < _buttonCache.Count; i++)
				{
					_buttonCache[i].Visibility = Visibility.Visible;
				}
				_recordBar.Visibility = Visibility.Visible;
				Canvas.SetLeft(ButtonTitle, 0);
				_isMinimised = false;
				_isPassThrough = false;
				Canvas.SetLeft(_midButton, _thirdColumnCurrent);
				SetData();
				SetButtons();
				SetFunctions();
			}
		}
		#endregion

        #region Methods
		/// <summary>
		/// Assigns the three brushes to every card; each brush setter calls it.
		/// </summary>
		void SetButtonColor()
		{
			foreach (DataButtonCore core in _buttonCache)
			{
				core.BasicBrush = _basicBrush;
				core.MouseOverBrush = _mouseOverBrush;
				core.TextColour = _textBrush;
			}
		}
		/// <summary>
		/// Reloads the current table on the calling thread by reassigning the stored info through
		/// SyncInformation.
		/// </summary>
		protected internal void Refresh()
		{
			SyncInformation = _objectInfo;
		}
		/// <summary>
		/// Lengthens _verticalDown and grows the control and workspace to the 477 height of the
		/// big-screen layout.
		/// </summary>
		public void AdjustVerticalDown(double length)
		{
			_verticalDown.Length = length;
			_workSpace.Height = 477;
			Height = 477;
		}
		/// <summary>
		/// Returns _verticalDown to its gutter length and the control and workspace to the normal
		/// 155 height.
		/// </summary>
		public void RestoreVerticalDown()
		{
			_verticalDown.Length = _gutter;
			_workSpace.Height = _objectHeight;
			Height = _objectHeight;
		}
		/// <summary>
		/// Lowest z-index among visible cards; int.MaxValue when none is visible, as after a
		/// minimise.
		/// </summary>
		private int FindLowestZOrder()
		{
			int min = int.MaxValue;
			for (int i = 0; i < _buttonCache.Count; i++)
			{
				if (_buttonCache[i].ZOrder < min && _buttonCache[i].Visibility == Visibility.Visible)
				{
					min = _buttonCache[i].ZOrder;
				}
			}
			return min;
		}
		/// <summary>
		/// Highest z-index among visible cards; int.MinValue when none is visible.
		/// </summary>
		private int FindHighestZOrder()
		{
			int max = int.MinValue;
			for (int i = 0; i < _buttonCache.Count; i++)
			{
				if (_buttonCache[i].ZOrder > max && _buttonCache[i].Visibility == Visibility.Visible)
				{
					max = _buttonCache[i].ZOrder;
				}
			}
			return max;
		}
		/// <summary>
		/// Applies a card's stored ZOrder as its z-index, then refreshes button states and the
		/// record bar.
		/// </summary>
		protected internal void SetZOrder(DataButtonCore core)
		{
			System.Windows.Controls.Panel.SetZIndex(core, core.ZOrder);
			SetFunctions();
			SetRecordBar();
		}
		/// <summary>
		/// Enables the function buttons to match the current state and moves buttons sitting at
		/// default column positions to the current ones; does nothing while minimised or in
		/// pass-through.
		/// </summary>
		protected internal void SetFunctions()
		{
			if (_isMinimised)
			{
				return;
			}
			if (_isPassThrough)
			{
				return;
			}
			for (int i = 0; i < _workSpace.Children.Count; i++)
			{
				// Canvas.Left is read as a double; a child with no Left set gives NaN, which
				// equals nothing, so it is never moved. The exact comparison relies on SetData
				// having put children back at the defaults.
				if ((double)_workSpace.Children[i].GetValue(Canvas.LeftProperty) == _secondColumnDefault)
				{
					Canvas.SetLeft(_workSpace.Children[i], _secondColumnCurrent);
				}
				if ((double)_workSpace.Children[i].GetValue(Canvas.LeftProperty) == _thirdColumnDefault)
				{
					Canvas.SetLeft(_workSpace.Children[i], _thirdColumnCurrent);
				}
				if ((double)_workSpace.Children[i].GetValue(Canvas.LeftProperty) == _fourthColumnDefault)
				{
					Canvas.SetLeft(_workSpace.Children[i], _fourthColumnCurrent);
				}
			}
			_configureButton.IsActive = true;
			_minimiseButton.IsActive = true;
			// Delete stays off only for a Primary collection that is still attached.
			if ((_buttonKind == ButtonType.Primary) && !_isDetached)
			{
				_deleteButton.IsActive = false;
			}
			else
			{
				_deleteButton.IsActive = true;
			}
			if (_isDetached)
			{
				if (_isSet)
				{
					_searchButton.IsActive = false;
					_detachButton.IsActive = false;
					// Next needs a visible card behind the front one, previous needs the front
					// card to be past card 0. Example: with four visible cards next turns off once
					// _topRecord reaches 3.
					if (_buttonCache.Count > 1 && _topRecord < (GetVisibleButtonCount() - 1))
					{
						_nextButton.IsActive = true;
					}
					else
					{
						_nextButton.IsActive = false;
					}
					if (_buttonCache.Count > 1 && _topRecord > 0)
					{
						_previousButton.IsActive = true;
					}
					else
					{
						_previousButton.IsActive = false;
					}
					// Expand and mid share a toggle and the active one gets the higher z-index:
					// expanded gives mid 25 and expand 22, otherwise mid 22 and expand 25.
					if (_isExpanded)
					{
						_midButton.IsActive = true;
						System.Windows.Controls.Panel.SetZIndex(_midButton, _midButton.ZOrder + 1);
						_expandButton.IsActive = false;
						System.Windows.Controls.Panel.SetZIndex(_expandButton, _expandButton.ZOrder - 1);
					}
					else
					{
						_midButton.IsActive = false;
						System.Windows.Controls.Panel.SetZIndex(_midButton, _expandButton.ZOrder - 1);
						_expandButton.IsActive = true;
						System.Windows.Controls.Panel.SetZIndex(_expandButton, _midButton.ZOrder + 1);
					}
				}
				// More is on only when rows remain past this page, less only when the page does
				// not start at row 0.
				if (_currentRecordStartPoint + _maxButtonCount < _dataCache.Rows.Count)
				{
					_moreButton.IsActive = true;
				}
				else
				{
					_moreButton.IsActive = false;
				}
				if (_currentRecordStartPoint > 0)
				{
					_lessButton.IsActive = true;
				}
				else
				{
					_lessButton.IsActive = false;
				}
			}
			else
			{
				if (_isSet)
				{
					_searchButton.IsActive = true;
					_detachButton.IsActive = true;
					if (_buttonCache.Count > 1 && _topRecord < (GetVisibleButtonCount() - 1))
					{
						_nextButton.IsActive = true;
					}
					else
					{
						_nextButton.IsActive = false;
					}
					if (_buttonCache.Count > 1 && _topRecord > 0)
					{
						_previousButton.IsActive = true;
					}
					else
					{
						_previousButton.IsActive = false;
					}
					if (_isExpanded)
					{
						_midButton.IsActive = true;
						System.Windows.Controls.Panel.SetZIndex(_midButton, _midButton.ZOrder + 1);
						_expandButton.IsActive = false;
						System.Windows.Controls.Panel.SetZIndex(_expandButton, _expandButton.ZOrder - 1);
					}
					else
					{
						_midButton.IsActive = false;
						System.Windows.Controls.Panel.SetZIndex(_midButton, _expandButton.ZOrder - 1);
						_expandButton.IsActive = true;
						System.Windows.Controls.Panel.SetZIndex(_expandButton, _midButton.ZOrder + 1);
					}
				}
				else
				{
					// Without data, configure is turned back off, search stays on only for a
					// Primary collection, and the row-dependent buttons are all off.
					_configureButton.IsActive = false;
					if (_buttonKind == ButtonType.Primary)
					{
						_searchButton.IsActive = true;
					}
					else
					{
						_searchButton.IsActive = false;
					}
					_detachButton.IsActive = false;
					_nextButton.IsActive = false;
					_previousButton.IsActive = false;
					_midButton.IsActive = false;
					_expandButton.IsActive = false;
				}
				if (_currentRecordStartPoint + _maxButtonCount < _dataCache.Rows.Count)
				{
					_moreButton.IsActive = true;
				}
				else
				{
					_moreButton.IsActive = false;
				}
				if (_currentRecordStartPoint > 0)
				{
					_lessButton.IsActive = true;
				}
				else
				{
					_lessButton.IsActive = false;
				}
				// Pinning overrides the detach state chosen above.
				if (_isPinned)
				{
					_detachButton.IsActive = false;
				}
			}
		}

        /// <summary>
        /// Reapplies kind and brushes to every card and recomputes the front and back flags:
        /// _topRecord is front and the last visible card is back, using index 0 when no card is
        /// visible.
        /// </summary>
        protected internal void SetButtons()
		{
			foreach (DataButtonCore core in _buttonCache)
			{
				core.IsPrimary = (_buttonKind == ButtonType.Primary);
				core.BasicBrush = _basicBrush;
				core.MouseOverBrush = _mouseOverBrush;
				core.TextColour = _textBrush;
				core.IsFirst = false;
				core.IsLast = false;
			}
			_buttonCache[_topRecord].IsFirst = true;
			// Example: three visible cards mark card 2 as the back card.
			_buttonCache[Math.Max(GetVisibleButtonCount() - 1, 0)].IsLast = true;
		}
		public void DisableConfigureButton()
		{
			_configureButton.IsActive = false;
		}
		public void DisableSearchButton()
		{
			_searchButton.IsActive = false;
		}
		public void DisableExpandButton()
		{
			_expandButton.IsActive = false;
		}
		/// <summary>
		/// Takes the configuration screen out and restores the normal layout; failures in the
		/// removal are ignored, but width and height are reset to 235 by 155 in every case.
		/// </summary>
		public void RemoveConfigurationScreen()
		{
			try
			{
				_workSpace.Children.Remove(_configScreen);
				_configScreen = null;
				Canvas.SetLeft(_verticalUp, 112.5);
				_isBigScreen = false;
				SetFunctions();
			}
			catch
			{
			}
			Width = _objectWidth;
			Height = _objectHeight;
		}
		/// <summary>
		/// Lays the cards out for the page starting at _currentRecordStartPoint. Without data it
		/// shows one 'No Data' card and resets paging and columns; with data it puts the start row
		/// on card 0, fills up to four more cards with the following rows, stacks them diagonally
		/// and shifts the record bar and function columns by 3 pixels per card.
		/// </summary>
		protected internal void SetData()
		{
			if (!_isSet)
			{
				try
				{
					// Only cards after card 0 are hidden, so one card remains to show 'No Data'.
					for (int i = 1; i < _buttonCache.Count; i++)
					{
						_buttonCache[i].Visibility = Visibility.Hidden;
					}
				}
				catch
				{
				}
				Canvas.SetTop(_recordBar, _originalTop);
				Canvas.SetTop(_moreButton, _originalTop);
				Canvas.SetTop(_lessButton, _originalTop);
				for (int i = 0; i < _workSpace.Children.Count; i++)
				{
					if ((double)_workSpace.Children[i].GetValue(Canvas.LeftProperty) == _secondColumnCurrent)
					{
						Canvas.SetLeft(_workSpace.Children[i], _secondColumnDefault);
					}
					if ((double)_workSpace.Children[i].GetValue(Canvas.LeftProperty) == _thirdColumnCurrent)
					{
						Canvas.SetLeft(_workSpace.Children[i], _thirdColumnDefault);
					}
					if ((double)_workSpace.Children[i].GetValue(Canvas.LeftProperty) == _fourthColumnCurrent)
					{
						Canvas.SetLeft(_workSpace.Children[i], _fourthColumnDefault);
					}
				}
				// In override mode card 0 keeps whatever description it already shows.
				if (!_isOverride)
				{
					_buttonCache[0].Description = "No Data";
				}
				_topRecord = 0;
				_currentRecordStartPoint = 0;
				_secondColumnCurrent = _secondColumnDefault;
				_thirdColumnCurrent = _thirdColumnDefault;
				_fourthColumnCurrent = _fourthColumnDefault;
				_recordCount = 0;
				// A blank row from the table schema becomes active so listeners see an empty
				// record; errors from it or from handlers are swallowed.
				try
				{
					ActiveRow = _dataCache.NewRow();
                    var del = ActiveRecordChanged;
                    if (del != null)
                    {
                        del(this);
                    }
				}
				catch
				{
				}
				return;
			}
		    // _isSet may be true while the cache is null or empty; that case resets the layout
		    // without hiding cards or raising ActiveRecordChanged.
		    lock (_lockObject)
		    {
		        if (_dataCache != null && _dataCache.Rows.Count > 0)
		        {
		            // The record bar counts cached rows from here on, not the count query result.
		            _recordCount = _dataCache.Rows.Count;
		            try
		            {
		                // Card 0 shows the start row of the page, and that row becomes active.
		                _buttonCache[0].Cache = _dataCache.Rows[_currentRecordStartPoint];
		                ActiveRow = _dataCache.Rows[_currentRecordStartPoint];
		                try
		                {
                            var del = ActiveRecordChanged;
                            if (del != null)
                            {
                                del(this);
                            }
		                }
		                catch
		                {
		                }
		                _buttonCache[0].DisplayPreferences = _displayPreference;
		            }
		            catch
		            {
		            }
		        }
		        else
		        {
		            Canvas.SetTop(_recordBar, _originalTop);
		            Canvas.SetTop(_moreButton, _originalTop);
		            Canvas.SetTop(_lessButton, _originalTop);
		            for (int i = 0; i < _workSpace.Children.Count; i++)
		            {
		                if ((double)_workSpace.Children[i].GetValue(Canvas.LeftProperty) == _secondColumnCurrent)
		                {
		                    Canvas.SetLeft(_workSpace.Children[i], _secondColumnDefault);
		                }
		                if ((double)_workSpace.Children[i].GetValue(Canvas.LeftProperty) == _thirdColumnCurrent)
		                {
		                    Canvas.SetLeft(_workSpace.Children[i], _thirdColumnDefault);
		                }
		                if ((double)_workSpace.Children[i].GetValue(Canvas.LeftProperty) == _fourthColumnCurrent)
		                {
		                    Canvas.SetLeft(_workSpace.Children[i], _fourthColumnDefault);
		                }
		            }
		            if (!_isOverride)
		            {
		                _buttonCache[0].Description = "No Data";
		            }
		            _topRecord = 0;
		            _currentRecordStartPoint = 0;
		            _secondColumnCurrent = _secondColumnDefault;
		            _thirdColumnCurrent = _thirdColumnDefault;
		            _fourthColumnCurrent = _fourthColumnDefault;
		            return;
		        }
            }
	        // Second pass fills the cards behind card 0 from the rows after the start row.
	        lock (_lockObject)
	        {
	            _topRecord = 0;
	            int numberOfActiveButtons = 1;
	            try
	            {
	                // Start from a hidden stack so cards left over from a longer page do not stay
	                // visible.
	                for (int i = 1; i < _buttonCache.Count; i++)
	                {
	                    _buttonCache[i].Visibility = Visibility.Hidden;
	                }
	            }
	            catch
	            {
	            }
	            try
	            {
	                // Example: start 5 with 12 rows fills cards 1 to 4 from rows 6 to 9 and stops
	                // when the count of active cards reaches 5.
	                for (int i = _currentRecordStartPoint + 1; i < _dataCache.Rows.Count; i++)
	                {
	                    DataRow row = _dataCache.Rows[i];
	                    DataButtonCore core;
	                    // New cards are created only on the first page while the cache is still
	                    // short; on later pages existing cards are reused and made visible. Any
	                    // exception ends the fill, keeping the cards done so far.
	                    if (_currentRecordStartPoint == 0 && _buttonCache.Count <= i)
	                    {
	                        core = new DataButtonCore();
	                        _buttonCache.Add(core);
	                    }
	                    else
	                    {
	                        core = _buttonCache[numberOfActiveButtons];
	                        core.Visibility = Visibility.Visible;
	                    }
	                    core.IsPrimary = (_buttonKind == ButtonType.Primary);
	                    core.Cache = row;
	                    core.DisplayPreferences = _displayPreference;
	                    numberOfActiveButtons++;
	                    if (numberOfActiveButtons == _maxButtonCount)
	                    {
	                        break;
	                    }
	                }
	            }
	            catch
	            {
	            }
	            // Example: five active cards with _originalTop 115 put the record bar and the more
	            // and less buttons at 130.
	            double newTop = _originalTop + (numberOfActiveButtons*_offset);
	            Canvas.SetTop(_recordBar, newTop);
	            Canvas.SetTop(_moreButton, newTop);
	            Canvas.SetTop(_lessButton, newTop);
	            // Undo the previous column shift before computing the new one, so SetFunctions
	            // finds the children at the defaults again.
	            for (int i = 0; i < _workSpace.Children.Count; i++)
	            {
	                if ((double) _workSpace.Children[i].GetValue(Canvas.LeftProperty) == _secondColumnCurrent)
	                {
	                    Canvas.SetLeft(_workSpace.Children[i], _secondColumnDefault);
	                }
	                if ((double) _workSpace.Children[i].GetValue(Canvas.LeftProperty) == _thirdColumnCurrent)
	                {
	                    Canvas.SetLeft(_workSpace.Children[i], _thirdColumnDefault);
	                }
	                if ((double) _workSpace.Children[i].GetValue(Canvas.LeftProperty) == _fourthColumnCurrent)
	                {
	                    Canvas.SetLeft(_workSpace.Children[i], _fourthColumnDefault);
	                }
	            }
	            // With five cards the columns become 166, 186 and 206.
	            _secondColumnCurrent = _secondColumnDefault + (numberOfActiveButtons*_offset);
	            _thirdColumnCurrent = _thirdColumnDefault + (numberOfActiveButtons*_offset);
	            _fourthColumnCurrent = _fourthColumnDefault + (numberOfActiveButtons*_offset);
	            Canvas.SetLeft(_buttonCache[0], _buttonLeftPosition);
	            Canvas.SetTop(_buttonCache[0], _buttonTopPosition);
	            // Card 0 gets the highest z-index and each later card one less, so the stack reads
	            // front to back in cache order; card i sits 3 * i pixels right of and below card
	            // 0.
	            _buttonCache[0].ZOrder = _buttonCache.Count - 1;
	            System.Windows.Controls.Panel.SetZIndex(_buttonCache[0], _buttonCache[0].ZOrder);
	            for (int i = 1; i < _buttonCache.Count; i++)
	            {
	                int offset = (int) _offset*i;
	                Canvas.SetLeft(_buttonCache[i], offset + _buttonLeftPosition);
	                Canvas.SetTop(_buttonCache[i], offset + _buttonTopPosition);
	                _buttonCache[i].ZOrder = _buttonCache.Count - 1 - i;
	                System.Windows.Controls.Panel.SetZIndex(_buttonCache[i], _buttonCache[i].ZOrder);
	                // On the first page cards are added to the workspace; a card already there
	                // makes Add throw, and the empty catch absorbs it.
	                if (_currentRecordStartPoint == 0 && !_hasNext)
	                {
	                    try
	                    {
	                        _workSpace.Children.Add(_buttonCache[i]);
	                    }
	                    catch
	                    {
	                    }
	                }
	            }
	            SetFunctions();
	            SetRecordBar();
	        }
		}
		/// <summary>
		/// Writes the front card's position within the cached rows. Example: page start 5, front
		/// card 2 and 50 rows give 'Record 8 of 50' and a split of 0.16; in override mode or with
		/// no rows it shows 'No records'.
		/// </summary>
		protected internal void SetRecordBar()
		{
			if (_recordCount > 0 && !_isOverride)
			{
				_recordBar.Description = "Record " + (_topRecord + _currentRecordStartPoint + 1) + " of " + _recordCount;
				_recordBar.SplitValue = (_topRecord + _currentRecordStartPoint + 1) / (double)_recordCount;
			}
			else
			{
				_recordBar.Description = "No records";
				_recordBar.SplitValue = 2;
			}
		}
		/// <summary>
		/// Counts cards whose Visibility is Visible; hidden cards, as after a minimise, are not
		/// counted.
		/// </summary>
		private int GetVisibleButtonCount()
		{
			int retVal = 0;
			for (int i = 0; i < _buttonCache.Count; i++)
			{
				if (_buttonCache[i].Visibility == Visibility.Visible)
				{ 
					retVal++; 
				}
			}
			return retVal;
		}
		/// <summary>
		/// Worker-thread load: rewrites the where clause when an integrity clause exists, queries
		/// the count and the rows, then runs SetData, SetButtons, SetFunctions and SetRecordBar on
		/// the UI thread. Dispatcher.Invoke waits for each call, so they run in this order.
		/// </summary>
		private void GetDataCacheAsync()
		{
			try
			{
				if (_integrityClause != string.Empty)
				{
					// Only the first, case-sensitive 'WHERE' becomes 'AND', and the result is
					// stored back into _whereClause. Example: 'WHERE Status = 1' becomes 'AND
					// Status = 1'.
					_whereClause = new Regex("WHERE").Replace(_whereClause, "AND", 1);
				}
				DataFactory dataLayer = new DataFactory(ConnectionStrings.ConnectionString);
				_recordCount = dataLayer.RetrieveUserTableCount(_qualifiedName, _integrityClause, _whereClause);
				// Assigning DataCache sets _isSet and the first active row when rows come back.
				DataCache = dataLayer.RetrieveUserTable(_qualifiedName, _tableName, _integrityClause,
														_whereClause, _numberOfRecordsToRetrieve);
				_currentRecordStartPoint = 0;
				Dispatcher.Invoke(DispatcherPriority.Normal, new Action(SetData));
				Dispatcher.Invoke(DispatcherPriority.Normal, new Action(SetButtons));
				Dispatcher.Invoke(DispatcherPriority.Normal, new Action(SetFunctions));
				Dispatcher.Invoke(DispatcherPriority.Normal, new Action(SetRecordBar));
			}
			catch (Exception exc)
			{
				// Failures are reported through the dispatcher on the UI thread.
				Dispatcher.Invoke(DispatcherPriority.Normal, new Action<Exception>(ReportDataCacheFailure), exc);
			}
		}
		/// <summary>
		/// Same load as GetDataCacheAsync but on the calling thread, so the layout methods are
		/// called directly.
		/// </summary>
		private void GetDataCacheSync()
		{
			try
			{
				if (_integrityClause != string.Empty)
				{
					_whereClause = new Regex("WHERE").Replace(_whereClause, "AND", 1);
				}
				DataFactory dataLayer = new DataFactory(ConnectionStrings.ConnectionString);
				_recordCount = dataLayer.RetrieveUserTableCount(_qualifiedName, _integrityClause, _whereClause);
				DataCache = dataLayer.RetrieveUserTable(_qualifiedName, _tableName, _integrityClause,
														_whereClause, _numberOfRecordsToRetrieve);
				_currentRecordStartPoint = 0;
				SetData();
				SetButtons();
				SetFunctions();
				SetRecordBar();
			}
			catch (Exception exc)
			{
				ReportDataCacheFailure(exc);
			}
		}
		/// <summary>
		/// Loads the table with empty integrity and where clauses and 0 as the row count argument;
		/// _recordCount starts at 0 and, since _isOverride is set, the record bar shows 'No
		/// records'.
		/// </summary>
		private void GetDataCacheOverride()
		{
			try
			{
				DataFactory dataLayer = new DataFactory(ConnectionStrings.ConnectionString);
				_recordCount = 0;
				_isSet = false;
				DataCache = dataLayer.RetrieveUserTable(_qualifiedName, _tableName, "",
														"", 0);
				SetData();
				SetButtons();
				SetFunctions();
				SetRecordBar();
			}
			catch (Exception exc)
			{
				ReportDataCacheFailure(exc);
			}
		}
		/// <summary>
		/// Shows the qualified table name and the exception message in a modal box titled with the
		/// display name; the load stops with whatever state it had reached.
		/// </summary>
		private void ReportDataCacheFailure(Exception exc)
		{
			MessageBox.Show("The records of " + _qualifiedName + " could not be read:\r" + exc.Message, _displayName, MessageBoxButton.OK, MessageBoxImage.Hand);
		}
		#endregion
	}
}
