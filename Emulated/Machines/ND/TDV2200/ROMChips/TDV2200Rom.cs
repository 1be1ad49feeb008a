namespace Emulated.Machines.ND.TDV2200.ROMChips
{
    /// <summary>
    /// The terminal's firmware and character generator. The images are not in the project: both
    /// are blank (zero) placeholders, sized as the memory map and the TMS9927 index them.
    /// </summary>
    static class TDV2200Rom
    {
        /// <summary>
        /// 16 KB from address 0; blank, it reads as NOPs up to the RAM at 0x4000.
        /// </summary>
        public static byte[] firmware = new byte[0x4000];

        /// <summary>
        /// 256 glyphs of 16 scan lines.
        /// </summary>
        public static byte[] characters = new byte[0x1000];
    }
}
