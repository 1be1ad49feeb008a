/*
 * Font bitmap styles that can be selected, one per named terminal model.
 */
using System.Net.Security;

namespace Emulated.HW.Common.Display.FontBitmaps
{
    public enum FontStyle
    {
        VT100,
        VT220,
        VT320,
        TandbergVDU301,
        TandbergTDV2200       
    }
}
