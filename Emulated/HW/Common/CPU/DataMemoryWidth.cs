/*
 * Data bus widths a CPU can report, from 8 to 64 bits.
 */
namespace Emulated.HW.Common.CPU
{
    public enum DataMemoryWidth
    {
        Bit8,
        Bit16,
        Bit32,
        Bit64
    }
}
