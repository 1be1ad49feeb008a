#nullable disable

namespace EmulatedMachines.Sinclair.ZXSpectrum.ROMChips
{
    public partial class Games
    {
        /// <summary>
        /// Public parameterless constructor; creating an instance sets no state here.
        /// </summary>
        public Games() { }

        /// <summary>
        /// Blank placeholder for a .z80 snapshot; SnapshotManager refuses it (under 30 bytes).
        /// </summary>
        public static byte[] manicMiner = [];
    }
}
