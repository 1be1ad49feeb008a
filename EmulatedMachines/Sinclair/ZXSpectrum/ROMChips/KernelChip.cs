namespace EmulatedMachines.Sinclair.ZXSpectrum.ROMChips
{
    internal static class KernelChip
    {
        /// <summary>
        /// Blank placeholder for the 16 KB ROM: SpeccyMemory maps 16 KB of zeros (NOPs) over it.
        /// </summary>
        public static byte[] spectrum48k = [];
    }
}
