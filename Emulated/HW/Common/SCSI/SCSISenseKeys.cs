/*
 * Byte-backed SCSI sense key values, contiguous from 0x00 to 0x0F, so each fits the four-bit sense
 * key field.
 */
namespace Emulated.HW.Common.SCSI
{
    public enum SCSISenseKeys : byte
    {
        SK_NO_SENSE = 0x00,
        SK_RECOVERED_ERROR = 0x01,
        SK_NOT_READY = 0x02,
        SK_MEDIUM_ERROR = 0x03,
        SK_HARDWARE_ERROR = 0x04,
        SK_ILLEGAL_REQUEST = 0x05,
        SK_UNIT_ATTENTION = 0x06,
        SK_DATA_PROTECT = 0x07,
        SK_BLANK_CHECK = 0x08,
        /// <summary>
        /// 0x09 leaves the meaning of the condition to the device vendor.
        /// </summary>
        SK_VENDOR_SPECIFIC = 0x09,
        SK_COPY_ABORTED = 0x0A,
        SK_ABORTED_COMMAND = 0x0B,
        SK_EQUAL = 0x0C,
        SK_VOLUME_OVERFLOW = 0x0D,
        SK_MISCOMPARE = 0x0E,
        SK_COMPLETED = 0x0F,
    }
}
