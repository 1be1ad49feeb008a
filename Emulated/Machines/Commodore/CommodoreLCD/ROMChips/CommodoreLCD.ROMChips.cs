namespace Emulated.Machines.Commodore.CommodoreLCD.ROMChips
{
    internal partial class kizapr_u102
    {
        /// <summary>
        /// The chip's contents: a blank placeholder.
        /// </summary>
        internal static readonly byte[] Image = new byte[0x4000];

        /// <summary>
        /// Constructor sets no state, so every instance starts identical and empty.
        /// </summary>
        public kizapr_u102()
        {

        }
    }
}
