using System;

namespace Emulated.HW.NCR.SCSI.NCR5380
{
    /// <summary>
    /// Bits for the mode register at offset 2.
    /// </summary>
    [Flags]
    internal enum mode_mask : byte
    {
/* offset 02 */
        MODE_BLOCKDMA = (1 << 7), // Block Mode DMA
        MODE_TARGET = (1 << 6), // Target Mode
        MODE_PARITYCHK = (1 << 5), // Parity Check
        MODE_PARITYIRQ = (1 << 4), // Parity Interrupt Enable
        MODE_EOPIRQ = (1 << 3), // End of DMA Interrupt Enable
        MODE_BSYIRQ = (1 << 2), // Busy Error Interrupt Enable
        MODE_DMA = (1 << 1),	// DMA Mode
        MODE_ARBITRATE = (1 << 0) // Arbitrate
    }
}
