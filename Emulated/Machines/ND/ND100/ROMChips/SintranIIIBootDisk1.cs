/*
 * Exposes one public static byte array, SintranIIIDisk1, whose initializer gives it one element.
 */
namespace Emulated.Machines.ND.ND100.ROMChips
{
    internal static class SintranIIIBootDisk1
    {
        public static byte[] SintranIIIDisk1 = [0
        ];
    }
}
