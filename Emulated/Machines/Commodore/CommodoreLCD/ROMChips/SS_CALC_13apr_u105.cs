namespace Emulated.Machines.Commodore.CommodoreLCD.ROMChips
{
	internal partial class SS_CALC_13apr_u105
	{
		/// <summary>
		/// The chip's contents: a blank placeholder.
		/// </summary>
		internal static readonly byte[] Image = new byte[0x4000];

		/// <summary>
		/// Parameterless, so the chip can be created without any arguments.
		/// </summary>
		public SS_CALC_13apr_u105()
		{
		}
	}
}
