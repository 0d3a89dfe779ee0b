namespace FENLEVIA.Common
{
	/// <summary>
	/// Parse button: checks what was entered.
	/// </summary>
	public class ParseButton : FunctionButton
	{
		#region Constructor
		/// <summary>
		/// The base constructor has already created _glyph, so Glyph can be set.
		/// </summary>
		public ParseButton()
		{
			Glyph = "»";
		}
		#endregion
	}
}
