namespace FENLEVIA.Common
{
	/// <summary>
	/// Detach button.
	/// </summary>
	public class DetachButton : FunctionButton
	{
		#region Constructor
		/// <summary>
		/// The base constructor has already created _glyph, so Glyph can be set.
		/// </summary>
		public DetachButton()
		{
			Glyph = "↗";
		}
		#endregion
	}
}
