using System;

namespace Emulated.HW.NCR.SCSI.NCR5380
{
    /// <summary>
    /// TC_PHASE masks the three phase bits, 0x07, for comparing against bus phase.
    /// </summary>
    [Flags]
    internal enum tcmd_mask : byte
    {
/* offset 03 */
        TC_LBS = (1 << 7), // Last Byte Sent
        TC_REQ = (1 << 3), // Request
        TC_MSG = (1 << 2), // Message
        TC_CD = (1 << 1), // Control/Data
        TC_IO = (1 << 0), // I/O
        TC_PHASE = (TC_MSG | TC_CD | TC_IO) // Phase Bits
    }
}
