using System.Windows;
using System.Windows.Controls;

namespace FENLEVIA.Common
{
	/// <summary>
	/// Shows which record of how many is on top, as text and as a filled fraction.
	/// </summary>
	public partial class RecordBar : UserControl
	{
		#region Properties
		/// <summary>
		/// The text shown, e.g. "Record 1 of 20".
		/// </summary>
		public string Description
		{
			set { _description.Text = value; }
		}
		/// <summary>
		/// The filled fraction, 0 to 1; a value above 1 shows no fill.
		/// </summary>
		public double SplitValue
		{
			set
			{
				// Values above 1 draw an empty bar; values below 0 are not clamped. E.g. 0.25
				// gives star widths 0.25 and 0.75, a quarter filled.
				double split = value > 1 ? 0 : value;
				_filled.Width = new GridLength(split, GridUnitType.Star);
				_empty.Width = new GridLength(1 - split, GridUnitType.Star);
			}
		}
		#endregion

		#region Constructor
		public RecordBar()
		{
			InitializeComponent();
		}
		#endregion
	}
}
