/*
 * Holds one public static, non-readonly byte array named ped, which starts out empty.
 */
namespace Emulated.Machines.ND.ND100.ROMChips
{
    internal static class PROG_ped
    {
        public static byte[] ped = [];
    }
}
