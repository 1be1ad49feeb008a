/*
 * Declares a terminal type that adds only an empty constructor to TerminalBase.
 */
namespace Emulated.HW.Common.Display.Terminals
{
	public class TerminalVT220 : TerminalBase
	{
		public TerminalVT220()
		{
		}
	}
}
