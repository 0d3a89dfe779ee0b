namespace MpMain
{
	/// <summary>
	/// Sql Scout: the program's start.
	/// </summary>
	public partial class App : System.Windows.Application
	{
	}
}
