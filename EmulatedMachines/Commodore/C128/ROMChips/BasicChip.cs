namespace EmulatedMachines.Commodore.C128.ROMChips
{
    internal static class BasicChip
    {
        /// <summary>
        /// Blank placeholders for the 16 KB BASIC ROMs at $4000 (low) and $8000 (high).
        /// </summary>
        public static byte[] c128basic_lo = new byte[0x4000];
        public static byte[] c128basic_hi = new byte[0x4000];
    }
}
