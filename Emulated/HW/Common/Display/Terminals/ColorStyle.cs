/*
 * Colour schemes for a terminal screen, each normal scheme followed by its Reverse counterpart.
 */
namespace Emulated.HW.Common.Display.Terminals
{
    public enum ColorStyle
    {
        GreenOnBlack,
        GreenOnBlackReverse,
        GreenOnBlack2,
        GreenOnBlack2Reverse,
        BlueOnBlack,
        BlueOnBlackReverse,
        OrangeOnBlack,
        OrangeOnBlackReverse,
        WhiteOnBlack,
        WhiteOnBlackReverse
    }
}
