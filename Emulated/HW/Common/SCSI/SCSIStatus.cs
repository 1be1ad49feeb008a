/*
 * Byte-backed status codes that are even and sparse, so casting an arbitrary byte can yield a
 * value with no member name.
 */
namespace Emulated.HW.Common.SCSI
{
    public enum SCSIStatus : byte
    {
        SS_GOOD = 0x00,
        SS_CHECK_CONDITION = 0x02,
        SS_CONDITION_MET = 0x04,
        SS_BUSY = 0x08,
        SS_INT_GOOD = 0x010,
        SS_INT_CONDITION_MET = 0x14,
        SS_RESV_CONFLICT = 0x18,
        SS_TERMINATED = 0x22,
        SS_QUEUE_FULL = 0x28,
    }
}
