/*
 * Colour constants written as 24-bit hex values, where BLACK is zero, so an unset Colours field
 * reads as BLACK.
 */
namespace Emulated.HW.Motorola.Video.MC6847VDG
{
    internal enum Colours
    {
        GREEN = 0x08ff08,
        YELLOW = 0xffff42,
        BLUE = 0x2110b5,
        RED = 0xb50421,
        WHITE = 0xffffff,
        CYAN = 0x08d773,
        MAGENTA = 0xff1cff,
        ORANGE = 0xff4108,
        BLACK = 0x000000
    };
}
