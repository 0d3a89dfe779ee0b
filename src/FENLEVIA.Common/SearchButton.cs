namespace FENLEVIA.Common
{
	/// <summary>
	/// Search button.
	/// </summary>
	public class SearchButton : FunctionButton
	{
		#region Constructor
		/// <summary>
		/// The base constructor has already created _glyph, so Glyph can be set.
		/// </summary>
		public SearchButton()
		{
			Glyph = "?";
		}
		#endregion
	}
}
