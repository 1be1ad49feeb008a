/*
 * Byte-sized codes 0 to 3 naming which set of mode-page values to return.
 */
namespace Emulated.HW.Common.SCSI
{
    public enum SCSIModeSense : byte
    {
        SPC_CURRENT_VALUES = 0,
        SPC_CHANGEABLE_VALUES,
        SPC_DEFAULT_VALUES,
        SPC_SAVED_VALUES,
    }
}
