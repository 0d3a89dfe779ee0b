using System.Collections.Generic;
using System.Data;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FENLEVIA.Common
{
	/// <summary>
	/// One record card of a button collection: shows the values of the record's display columns.
	/// </summary>
	public partial class DataButtonCore : UserControl
	{
		#region Declares
		private DataRow _cache;
		private List<int> _displayPreferences = new List<int>();
		private bool _isPrimary;
		private bool _isFirst;
		private bool _isLast;
		private bool _overRide;
		private bool _isPinned;
		private int _zOrder;
		private Brush _basicBrush = Brushes.DarkBlue;
		private Brush _mouseOverBrush = Brushes.Black;
		private Brush _textColour = Brushes.White;
		#endregion

		#region Properties
		/// <summary>
		/// The record shown.
		/// </summary>
		public DataRow Cache
		{
			get { return _cache; }
			set
			{
				_cache = value;
				ShowCache();
			}
		}
		/// <summary>
		/// Ordinals of the columns of Cache that the card shows, joined by spaces.
		/// </summary>
		public List<int> DisplayPreferences
		{
			get { return _displayPreferences; }
			set
			{
				_displayPreferences = value;
				ShowCache();
			}
		}
		/// <summary>
		/// Text shown instead of the record (e.g. "No Data").
		/// </summary>
		public string Description
		{
			// Writes the same text block ShowCache uses; a later Cache, DisplayPreferences or
			// OverRide change replaces it.
			set { _text.Text = value; }
		}
		public bool IsPrimary
		{
			get { return _isPrimary; }
			set { _isPrimary = value; }
		}
		public bool IsFirst
		{
			get { return _isFirst; }
			set { _isFirst = value; }
		}
		public bool IsLast
		{
			get { return _isLast; }
			set { _isLast = value; }
		}
		/// <summary>
		/// Set while the collection has no related record to show: the card shows no values.
		/// </summary>
		public bool OverRide
		{
			get { return _overRide; }
			set
			{
				_overRide = value;
				ShowCache();
			}
		}
		public bool IsPinned
		{
			get { return _isPinned; }
			set { _isPinned = value; }
		}
		public int ZOrder
		{
			get { return _zOrder; }
			set { _zOrder = value; }
		}
		public Brush BasicBrush
		{
			get { return _basicBrush; }
			set
			{
				_basicBrush = value;
				// Picks by IsMouseOver so a new brush shows at once, even while the pointer is
				// over the card.
				_face.Background = IsMouseOver ? _mouseOverBrush : _basicBrush;
			}
		}
		public Brush MouseOverBrush
		{
			get { return _mouseOverBrush; }
			set
			{
				_mouseOverBrush = value;
				_face.Background = IsMouseOver ? _mouseOverBrush : _basicBrush;
			}
		}
		public Brush TextColour
		{
			get { return _textColour; }
			set
			{
				_textColour = value;
				_text.Foreground = _textColour;
			}
		}
		#endregion

		#region Constructor
		public DataButtonCore()
		{
			InitializeComponent();
			MouseEnter += new MouseEventHandler(DataButtonCore_MouseEnter);
			MouseLeave += new MouseEventHandler(DataButtonCore_MouseLeave);
		}
		#endregion

		#region Handle Event
		private void DataButtonCore_MouseEnter(object sender, MouseEventArgs e)
		{
			_face.Background = _mouseOverBrush;
		}
		private void DataButtonCore_MouseLeave(object sender, MouseEventArgs e)
		{
			_face.Background = _basicBrush;
		}
		#endregion

		#region Methods
		/// <summary>
		/// Shows the display columns of the record, once both are known.
		/// </summary>
		private void ShowCache()
		{
			// Checked first, so OverRide blanks the card whatever record is set.
			if (_overRide)
			{
				_text.Text = string.Empty;
				return;
			}
			// Setters call this in any order; until both are set nothing is drawn and the previous
			// text stays.
			if (_cache == null || _displayPreferences == null)
			{
				return;
			}
			List<string> values = new List<string>();
			foreach (int ordinal in _displayPreferences)
			{
				// A DBNull value adds an empty string; an ordinal outside the row's columns
				// throws.
				values.Add(_cache[ordinal].ToString());
			}
			// E.g. ordinals {0, 2} over a row ("North", 7, "Main") give "North Main".
			_text.Text = string.Join(" ", values.ToArray());
		}
		#endregion
	}
}
