/*
 * Derives from FunctionButton and only sets the glyph it shows.
 */
namespace FENLEVIA.Common
{
	/// <summary>
	/// Configure button.
	/// </summary>
	public class ConfigureButton : FunctionButton
	{
		#region Constructor
		public ConfigureButton()
		{
			Glyph = "≡";
		}
		#endregion
	}
}
