namespace FENLEVIA.Common
{
	/// <summary>
	/// Expand button.
	/// </summary>
	public class ExpandButton : FunctionButton
	{
		#region Constructor
		/// <summary>
		/// The base constructor has already created _glyph, so Glyph can be set.
		/// </summary>
		public ExpandButton()
		{
			Glyph = "+";
		}
		#endregion
	}
}
