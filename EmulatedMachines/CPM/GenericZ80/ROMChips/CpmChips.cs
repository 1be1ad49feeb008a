namespace EmulatedMachines.CPM.GenericZ80.ROMChips
{
    /// <summary>
    /// The CP/M kernel (CCP and BDOS) and the monitor (BIOS) images. The first commit has none, so
    /// both stay empty placeholders: the BDOS entry at 5 is trapped by the machine, and programs
    /// are LOADed at 0x100.
    /// </summary>
    static class CpmChips
    {
        public static byte[] CpmKernel = [];
        public static byte[] CpmMonitor = [];
    }
}
