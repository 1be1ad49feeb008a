using System;

namespace Emulated.HW.NCR.SCSI.NCR5380
{
    /// <summary>
    /// Live SCSI bus signal bits at offset 4.
    /// </summary>
    [Flags]
    internal enum csstat_mask : byte
    {
/* offset 04 */
        CS_RST = (1 << 7), // =reset
        CS_BSY = (1 << 6), // =busy
        CS_REQ = (1 << 5), // =req
        CS_MSG = (1 << 4), // =msg
        CS_CD = (1 << 3), // =cd
        CS_IO = (1 << 2), // =io
        CS_SEL = (1 << 1), // =sel
        CS_DBP = (1 << 0) // =dbp
    }
}
