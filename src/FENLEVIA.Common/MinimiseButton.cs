namespace FENLEVIA.Common
{
	/// <summary>
	/// Minimise button.
	/// </summary>
	public class MinimiseButton : FunctionButton
	{
		#region Constructor
		/// <summary>
		/// The base constructor has already created _glyph, so Glyph can be set.
		/// </summary>
		public MinimiseButton()
		{
			Glyph = "_";
		}
		#endregion
	}
}
