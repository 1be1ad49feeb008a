namespace Emulated.Machines.Commodore.CommodoreLCD.ROMChips
{
    internal partial class kizapr_u102
    {
        /// <summary>
        /// Constructor sets no state, so every instance starts identical and empty.
        /// </summary>
        public kizapr_u102()
        {

        }
    }
}
