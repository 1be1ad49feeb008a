/*
 * Terminal models that an emulated display can behave as.
 */
namespace Emulated.HW.Common.Display.Terminals
{
    public enum TerminalType
    {
        ANSI,
        VT100,
        VT220,
        TDV2200,
        TDV1200
    }
}
