namespace FENLEVIA.Common
{
	/// <summary>
	/// Next button.
	/// </summary>
	public class NextButton : FunctionButton
	{
		#region Constructor
		/// <summary>
		/// The base constructor has already created _glyph, so Glyph can be set.
		/// </summary>
		public NextButton()
		{
			Glyph = ">";
		}
		#endregion
	}
}
