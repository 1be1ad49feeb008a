namespace EmulatedMachines.CPM.Tiki100.ROMChips
{
    /// <summary>
    /// The Tiki-100 boot ROM (16 KB at 0x0000). The first commit has no image, so it stays an
    /// empty placeholder: the ROM area reads 0 (NOP) and a reset runs on into RAM at 0x4000.
    /// </summary>
    static class TikiRom
    {
        public static byte[] tiki100rom = [];
    }
}
