/*
 * Declares an empty emu_timer class that CiaTimer holds and takes as a parameter.
 */
namespace Emulated.HW.MOS.CIAv2
{
    class emu_timer
    {

    }
}
