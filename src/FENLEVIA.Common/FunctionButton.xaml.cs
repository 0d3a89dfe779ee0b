using System.Windows.Controls;

namespace FENLEVIA.Common
{
	/// <summary>
	/// Base of the small round function buttons of a button collection and of the dialogs.
	/// DO NOT create or use an instance of this class; the derived buttons set their glyph.
	/// Clicks arrive as the MouseDown event; the handlers check IsActive.
	/// </summary>
	public partial class FunctionButton : UserControl
	{
		#region Properties
		private bool _isActive = true;
		/// <summary>
		/// Whether the button does its work; an inactive button is shown dimmed.
		/// </summary>
		public bool IsActive
		{
			get { return _isActive; }
			set
			{
				_isActive = value;
				// Only the look changes; clicks still arrive while inactive.
				Opacity = _isActive ? 1 : 0.35;
			}
		}

		private int _zOrder;
		/// <summary>
		/// The z-index the owner gives this button.
		/// </summary>
		public int ZOrder
		{
			get { return _zOrder; }
			// Stored only; nothing here applies it to the layout.
			set { _zOrder = value; }
		}

		/// <summary>
		/// The text that shows the button's function.
		/// </summary>
		protected string Glyph
		{
			// Derived buttons set this in their constructors, after InitializeComponent has
			// created _glyph.
			set { _glyph.Text = value; }
		}
		#endregion

		#region Constructor
		public FunctionButton()
		{
			InitializeComponent();
		}
		#endregion
	}
}
