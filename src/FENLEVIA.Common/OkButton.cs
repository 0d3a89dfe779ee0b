namespace FENLEVIA.Common
{
	/// <summary>
	/// Ok button.
	/// </summary>
	public class OkButton : FunctionButton
	{
		#region Constructor
		/// <summary>
		/// The base constructor has already created _glyph, so Glyph can be set.
		/// </summary>
		public OkButton()
		{
			Glyph = "✓";
		}
		#endregion
	}
}
