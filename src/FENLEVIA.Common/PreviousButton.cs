namespace FENLEVIA.Common
{
	/// <summary>
	/// Previous button.
	/// </summary>
	public class PreviousButton : FunctionButton
	{
		#region Constructor
		/// <summary>
		/// The base constructor has already created _glyph, so Glyph can be set.
		/// </summary>
		public PreviousButton()
		{
			Glyph = "<";
		}
		#endregion
	}
}
