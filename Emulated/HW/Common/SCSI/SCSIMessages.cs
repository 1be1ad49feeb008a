/*
 * Byte codes for SCSI messages passed between initiator and target during the message phases.
 */
namespace Emulated.HW.Common.SCSI;

public enum SCSIMessages : byte {
    SM_COMMAND_COMPLETE                  = 0x00,
    /// <summary>
    /// Starts a multi-byte message whose following bytes give its length and type, so a parser must
    /// read past this byte.
    /// </summary>
    SM_EXTENDED_MESSAGE                  = 0x01,
    SM_SAVE_DATA_POINTER                 = 0x02,
    SM_RESTORE_POINTERS                  = 0x03,
    SM_DISCONNECT                        = 0x04,
    SM_INITIATOR_DETECTED_ERROR          = 0x05,
    SM_ABORT                             = 0x06,
    SM_MESSAGE_REJECT                    = 0x07,
    SM_NO_OPERATION                      = 0x08,
    SM_MESSAGE_PARITY_ERROR              = 0x09,
    SM_LINKED_COMMAND_COMPLETE           = 0x0a,
    SM_LINKED_COMMAND_COMPLETE_WITH_FLAG = 0x0b,
    SM_BUS_DEVICE_RESET                  = 0x0c,
    SM_ABORT_TAG                         = 0x0d,
    SM_CLEAR_QUEUE                       = 0x0e,
    SM_INITIATE_RECOVERY                 = 0x0f,
    SM_RELEASE_RECOVERY                  = 0x10,
    SM_TERMINATE_IO_PROCESS              = 0x11,
    /// <summary>
    /// 0x20 to 0x22 are queue tag messages, each followed by one tag byte; 0x23 is also two bytes
    /// long.
    /// </summary>
    SM_SIMPLE_QUEUE_TAG                  = 0x20,
    SM_HEAD_OF_QUEUE_TAG                 = 0x21,
    SM_ORDERED_QUEUE_TAG                 = 0x22,
    SM_IGNORE_WIDE_RESIDUE               = 0x23,
}
