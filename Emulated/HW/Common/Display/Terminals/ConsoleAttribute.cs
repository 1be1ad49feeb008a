/*
 * Character display attributes numbered 0 to 7; CLEAR and None share the value 0.
 */
namespace Emulated.HW.Common.Display.Terminals
{
    public enum ConsoleAttribute
    {
        CLEAR = 0,
        None = CLEAR,
        Bright = 1,
        Dim = 2,
        Underscore = 3,
        Blink = 4,
        Reverse = 5,
        Hidden =  6,
        DoubleWidth = 7
    }
}
