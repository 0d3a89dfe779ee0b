namespace FENLEVIA.Common
{
	/// <summary>
	/// Delete button (also Cancel in the dialogs).
	/// </summary>
	public class DeleteButton : FunctionButton
	{
		#region Constructor
		/// <summary>
		/// The base constructor has already created _glyph, so Glyph can be set.
		/// </summary>
		public DeleteButton()
		{
			Glyph = "×";
		}
		#endregion
	}
}
