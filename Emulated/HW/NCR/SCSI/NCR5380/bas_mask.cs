using System;

namespace Emulated.HW.NCR.SCSI.NCR5380
{
    /// <summary>
    /// Bit masks for the bus and status register at offset 5; test with AND.
    /// </summary>
    [Flags]
    internal enum bas_mask : byte
    {
/* offset 05 */
        BAS_ENDOFDMA = (1 << 7),// end of dma	
        BAS_DMAREQUEST = (1 << 6), // dma request
        BAS_PARITYERROR = (1 << 5), // parity error
        BAS_IRQACTIVE = (1 << 4), // irq active	
        BAS_PHASEMATCH = (1 << 3), // phase match
        BAS_BUSYERROR = (1 << 2), // busy error
        BAS_ATN = (1 << 1),	// atn	
        BAS_ACK = (1 << 0) // ack
    }
}
