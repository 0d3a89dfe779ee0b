using System.Windows.Media;

namespace FENLEVIA.Assembled
{
	/// <summary>
	/// Helpers shared by the serializers of the discovery space and its button collections.
	/// </summary>
	public static class SerializationHelper
	{
        #region Methods
		/// <summary>
		/// Makes a brush from the text that Brush.ToString() wrote, e.g. "#FF00008B".
		/// </summary>
		public static Brush StringToBrush(string value)
		{
			// This parses named colors and #AARRGGBB text. Text that BrushConverter cannot parse
			// throws.
			return (Brush)new BrushConverter().ConvertFromString(value);
		}
		#endregion
	}
}
