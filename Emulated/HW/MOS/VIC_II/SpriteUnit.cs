namespace Emulated.HW.MOS.VIC_II
{
    /// <summary>
    /// The eight sprites: DMA state, pointer, data counters and the 24 data bits of the line
    /// (bits 8 to 31 of shift, the leftmost pixel in bit 31).
    /// </summary>
    public class SpriteUnit
    {
        public bool[] dma_enabled = new bool[8];
        public byte[] p_data = new byte[8];
        public byte[] mc = new byte[8];
        public byte[] mc_base = new byte[8];
        public bool[] exp_flip = new bool[8];
        public uint[] shift = new uint[8];

        internal void Reset()
        {
            for (int i = 0; i < 8; i++)
            {
                dma_enabled[i] = false;
                p_data[i] = 0;
                mc[i] = 0;
                mc_base[i] = 0;
                exp_flip[i] = true;
                shift[i] = 0;
            }
        }

        /// <summary>
        /// Colour index (0 = transparent, 1 = multicolour 0, 2 = sprite colour, 3 = multicolour 1)
        /// of sprite s at sprite column dx (0 to 23).
        /// </summary>
        internal int PixelIndex(int s, int dx, bool multicolour)
        {
            if (multicolour)
            {
                int pair = dx & ~1;
                return (int)((shift[s] >> (30 - pair)) & 3);
            }
            return ((shift[s] >> (31 - dx)) & 1) != 0 ? 2 : 0;
        }
    }
}
