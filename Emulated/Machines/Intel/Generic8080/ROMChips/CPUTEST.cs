namespace Emulated.Machines.Intel.Generic8080.ROMChips
{
    /// <summary>
    /// The test program loaded at 0x100. The first commit leaves its bytes out, so this stays an
    /// empty placeholder; a program is LOADed into RAM instead.
    /// </summary>
    static class CPUTEST
    {
        public static byte[] CPUTESTROM = [];
    }
}
