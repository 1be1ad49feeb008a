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
        ST_RST = (1 << 7), // =reset
        ST_BSY = (1 << 6), // =busy
        ST_REQ = (1 << 5), // =req
        ST_MSG = (1 << 4), // =msg
        ST_CD = (1 << 3), // =cd
        ST_IO = (1 << 2), // =io
        ST_SEL = (1 << 1), // =sel
        ST_DBP = (1 << 0) // =dbp
    }
}
