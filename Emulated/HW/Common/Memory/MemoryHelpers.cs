/*
 * Splits a 16-bit value into bytes: 0x1234 gives LO 0x34 and HI 0x12.
 */
using Emulated.HW.Memory;

namespace Emulated.HW.Common.Memory
{
    public static class MemoryHelpers
    {
        public static byte LO(ushort value)
        {
            return (byte)(value & 0xFF);
        }
        public static byte HI(ushort value)
        {
            return (byte)(value >> 8);
        }
    }
}
