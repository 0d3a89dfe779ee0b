namespace FENLEVIA.Common
{
	/// <summary>
	/// Restore button.
	/// </summary>
	public class RestoreButton : FunctionButton
	{
		#region Constructor
		/// <summary>
		/// The base constructor has already created _glyph, so Glyph can be set.
		/// </summary>
		public RestoreButton()
		{
			Glyph = "□";
		}
		#endregion
	}
}
