namespace EmulatedMachines.Commodore.C128.ROMChips
{
    internal static class ChargenChip
    {
        /// <summary>
        /// Blank placeholder for the 8 KB character ROM: its characters have no pixels.
        /// </summary>
        public static byte[] c128chargen_no = new byte[0x2000];
    }
}
