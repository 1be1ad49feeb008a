namespace EmulatedMachines.Commodore.C128.ROMChips
{
    internal static class KernalChip
    {
        /// <summary>
        /// Blank placeholder for the 16 KB KERNAL ROM at $C000: the reset vector reads $0000.
        /// </summary>
        public static byte[] c128kernal_no = new byte[0x4000];
    }
}
