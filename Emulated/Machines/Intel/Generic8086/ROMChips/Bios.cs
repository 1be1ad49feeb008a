namespace Emulated.Machines.Intel.Generic8086.ROMChips
{
    internal static class Bios
    {
        /// <summary>
        /// Blank placeholder: no BIOS image is shipped, so the BIOS ROM maps no bytes.
        /// </summary>
        public static byte[] bios8086 = [];
    }
}
