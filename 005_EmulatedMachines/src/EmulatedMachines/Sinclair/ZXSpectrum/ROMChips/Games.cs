#nullable disable

namespace EmulatedMachines.Sinclair.ZXSpectrum.ROMChips
{
    public partial class Games
    {
        /// <summary>
        /// Public parameterless constructor; creating an instance sets no state here.
        /// </summary>
        public Games() { }
    }
}
