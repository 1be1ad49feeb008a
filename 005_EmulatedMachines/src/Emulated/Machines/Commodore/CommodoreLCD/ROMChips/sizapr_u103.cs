namespace Emulated.Machines.Commodore.CommodoreLCD.ROMChips
{
    internal partial class sizapr_u103
    {
        public sizapr_u103()
        {
        }
    }
}
