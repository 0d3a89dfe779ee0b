/*
 * Code-behind for a horizontal connector control whose Length and Colour setters write straight
 * through to its _base and _topGlow elements, while ConnectorType only stores a Parent or Child
 * tag.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace FENLEVIA.Common.Connector
{
	/// <summary>
	/// Interaction logic for Horizontal.xaml
	/// </summary>
	public partial class Horizontal
	{
		private HorizontalType _type;

		public HorizontalType ConnectorType
		{
			get { return _type; }
			set { _type = value; }
		}

		public double Length
		{
			get { return _length; }
			set
			{
				// Both elements get the same width, so a Length of 200 makes _base and _topGlow
				// each 200 wide.
				_length = value;
				_base.Width = _length;
				_topGlow.Width = _length;
			}
		}
		private double _length = 131.5;

		public Brush Colour
		{
			get { return _bottomColour; }
			set
			{
				_bottomColour = value;
				_base.Fill = value;
			}
		}
		private Brush _bottomColour = Brushes.Red;

		public Horizontal()
		{
			InitializeComponent();
		}

		public enum HorizontalType
		{
			Parent,
			Child
		}
	}
}
