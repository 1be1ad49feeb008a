/*
 * Byte-backed codes 0x00 to 0x05 selecting what a space command counts: blocks, filemarks,
 * setmarks or end of data.
 */
namespace Emulated.HW.Common.SCSI
{
    public enum SCSISpace : byte
    {
        STC_BLOCKS = 0x00,
        STC_FILEMARKS = 0x01,
        STC_SEQUENTIAL_FILEMARKS = 0x02,
        STC_END_OF_DATA = 0x03,
        STC_SETMARKS = 0x04,
        STC_SEQUENTIAL_SETMARKS = 0x05,
    }
}
