/*
 * Code-behind for a vertical connector control whose Length and Colour setters resize and fill its
 * _base and _topGlow elements.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FENLEVIA.Common.Connector
{
	/// <summary>
	/// Interaction logic for Vertical.xaml
	/// </summary>
	public partial class Vertical
	{
		public double Length
		{
			get { return _length; }
			set
			{
				_length = value;
				_base.Height = _length;
				// The glow covers only a third of the height: a Length of 45 gives _base a height
				// of 45 and _topGlow a height of 15.
				_topGlow.Height = _length/3;
			}
		}
		private double _length = 45;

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

		public Vertical()
		{
			InitializeComponent();
		}
	}
}
