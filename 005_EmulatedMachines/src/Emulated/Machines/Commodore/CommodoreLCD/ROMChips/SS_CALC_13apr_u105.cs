namespace Emulated.Machines.Commodore.CommodoreLCD.ROMChips
{
	internal partial class SS_CALC_13apr_u105
	{
		/// <summary>
		/// Parameterless, so the chip can be created without any arguments.
		/// </summary>
		public SS_CALC_13apr_u105()
		{
		}
	}
}
