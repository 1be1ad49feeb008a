/*
 * Plain holder pairing a border colour value with a T-state count; it has no behaviour of its own.
 */
using Emulated.HW.Memory;

namespace EmulatedMachines.Sinclair.ZXSpectrum.Chips
{
    internal class Border
    {
        public uint ColorByte;
        public int tState;

        public Border(uint ColorByte, int tState)
        {
            this.ColorByte = ColorByte;
            this.tState = tState;
        }
    }
}
