namespace Emulated.Machines.Commodore.CommodoreLCD.ROMChips
{
    internal partial class sizapr_u103
    {
        /// <summary>
        /// The chip's contents: a blank placeholder.
        /// </summary>
        internal static readonly byte[] Image = new byte[0x4000];

        public sizapr_u103()
        {
        }
    }
}
