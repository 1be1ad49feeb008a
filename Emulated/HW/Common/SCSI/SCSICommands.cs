/*
 * Lists SCSI command operation codes, the first byte of each command descriptor block, so that
 * command handling can compare an incoming opcode against a name. Many names share one byte
 * because the same opcode means different commands on different device types. The enum holds no
 * device type, so code that switches on it must know which device it serves. Aliased names compare
 * equal, so a switch can carry only one case label per value, and ToString on a shared value may
 * return any of its names.
 */
namespace Emulated.HW.Common.SCSI;

/// <summary>
/// By the SCSI group code, the top three bits of the opcode fix the descriptor length: opcode
/// &gt;&gt; 5 of 0 gives 6 bytes, 1 or 2 gives 10, 4 gives 16 and 5 gives 12. The _6, _10 and _12
/// suffixes agree: 0x08 &gt;&gt; 5 = 0, 0x28 &gt;&gt; 5 = 1 and 0xA8 &gt;&gt; 5 = 5.
/// </summary>
public enum SCSICommands : byte {
	SC_TEST_UNIT_READY                = 0x00,
	/// <summary>
	/// 0x01 has two names, so the value alone cannot say whether a rewind or a rezero is meant.
	/// </summary>
	SC_REWIND                         = 0x01,
	SC_REZERO_UNIT                    = 0x01,
	SC_REQUEST_BLOCK_ADDRESS          = 0x02,
	SC_REQUEST_SENSE                  = 0x03,
	SC_FORMAT                         = 0x04,
	SC_FORMAT_UNIT                    = 0x04,
	SC_READ_BLOCK_LIMITS              = 0x05,
	SC_INITIALIZE_ELEMENT_STATUS      = 0x07,
	SC_REASSIGN_BLOCKS                = 0x07,
	/// <summary>
	/// 0x08 carries three names across this line and the next two, and 0x0A below carries four. A
	/// handler keyed on the byte therefore serves all of them through one entry.
	/// </summary>
	SC_GET_MESSAGE_6                  = 0x08,
	
	SC_READ_6                         = 0x08,
	SC_RECEIVE                        = 0x08,
	SC_PRINT                          = 0x0A,
	SC_SEND_MESSAGE_6                 = 0x0A,
	SC_SEND_6                         = 0x0A,
	SC_WRITE_6                        = 0x0A,
	SC_SEEK_6                         = 0x0B,
	SC_SLEW_AND_PRINT                 = 0x0B,
	SC_SEEK_BLOCK                     = 0x0C,
	SC_READ_REVERSE                   = 0x0F,
	SC_SYNCHRONIZE_BUFFER             = 0x10,
	SC_WRITE_FILEMARKS                = 0x10,
	SC_SPACE                          = 0x11,
	SC_INQUIRY                        = 0x12,
	SC_VERIFY_6                       = 0x13,
	SC_RECOVER_BUFFERED_DATA          = 0x14,
	SC_MODE_SELECT_6                  = 0x15,
	SC_RESERVE_6                      = 0x16,
	SC_RESERVE_UNIT                   = 0x16,
	SC_RELEASE_6                      = 0x17,
	SC_RELEASE_UNIT                   = 0x17,
	SC_COPY                           = 0x18,
	SC_ERASE                          = 0x19,
	SC_MODE_SENSE_6                   = 0x1A,
	SC_LOAD_UNLOAD                    = 0x1B,
	SC_SCAN                           = 0x1B,
	SC_STOP_PRINT                     = 0x1B,
	SC_START_STOP_UNIT                = 0x1B,
	SC_RECEIVE_DIAGNOSTIC_RESULTS     = 0x1C,
	SC_SEND_DIAGNOSTIC                = 0x1D,
	SC_PREVENT_ALLOW_MEDIUM_REMOVAL   = 0x1E,
	/// <summary>
	/// This is the first opcode listed in group 1 (0x20 to 0x3F); 0x20 to 0x22 have no members.
	/// Every opcode from here to 0x5F takes a 10-byte descriptor.
	/// </summary>
	SC_READ_FORMAT_CAPACITIES         = 0x23,
	SC_SET_WINDOW                     = 0x24,
	SC_GET_WINDOW                     = 0x25,
	/// <summary>
	/// 0x25 has three names, one of them READ CAPACITY, so the meaning of this opcode depends on
	/// the device type.
	/// </summary>
	SC_READ_CAPACITY                  = 0x25,
	SC_READ_CD_RECORDED_CAPACITY      = 0x25,
	SC_GET_MESSAGE_10                 = 0x28,
	SC_READ_10                        = 0x28,
	SC_READ_GENERATION                = 0x29,
	SC_SEND_MESSAGE_10                = 0x2A,
	SC_SEND_10                        = 0x2A,
	SC_WRITE_10                       = 0x2A,
	SC_LOCATE                         = 0x2B,
	SC_POSITION_TO_ELEMENT            = 0x2B,
	SC_SEEK_10                        = 0x2B,
	SC_ERASE_10                       = 0x2C,
	SC_READ_UPDATED_BLOCK             = 0x2D,
	SC_WRITE_AND_VERIFY_10            = 0x2E,
	SC_VERIFY_10                      = 0x2F,
	SC_SEARCH_DATA_HIGH_10            = 0x30,
	SC_OBJECT_POSITION                = 0x31,
	SC_SEARCH_DATA_EQUAL_10           = 0x31,
	SC_SEARCH_DATA_LOW_10             = 0x32,
	SC_SET_LIMITS_10                  = 0x33,
	SC_PREFETCH                       = 0x34,
	SC_READ_POSITION                  = 0x34,
	SC_SYNCHRONIZE_CACHE              = 0x35,
	SC_LOCK_UNLOCK_CACHE              = 0x36,
	SC_READ_DEFECT_DATA_10            = 0x37,
	SC_MEDIUM_SCAN                    = 0x38,
	SC_COMPARE                        = 0x39,
	SC_COPY_AND_VERIFY                = 0x3A,
	SC_WRITE_BUFFER                   = 0x3B,
	SC_READ_BUFFER                    = 0x3C,
	SC_UPDATE_BLOCK                   = 0x3D,
	SC_READ_LONG                      = 0x3E,
	SC_WRITE_LONG                     = 0x3F,
	SC_CHANGE_DEFINITION              = 0x40,
	SC_WRITE_SAME                     = 0x41,
	SC_READ_SUB_CHANNEL               = 0x42,
	SC_READ_TOC_PMA_ATIP              = 0x43,
	SC_READ_HEADER                    = 0x44,
	SC_PLAY_AUDIO_10                  = 0x45,
	SC_GET_CONFIGURATION              = 0x46,
	SC_PLAY_AUDIO_MSF                 = 0x47,
	SC_PLAY_AUDIO_TRACK_INDEX         = 0x48,
	SC_PLAY_TRACK_RELATIVE_10         = 0x49,
	SC_GET_EVENT_STATUS_NOTIFICATION  = 0x4A,
	SC_PAUSE_RESUME                   = 0x4B,
	SC_LOG_SELECT                     = 0x4C,
	SC_LOG_SENSE                      = 0x4D,
	SC_STOP_PLAY_SCAN                 = 0x4E,
	SC_XDWRITE                        = 0x50,
	SC_XPWRITE                        = 0x51,
	SC_READ_DISC_INFORMATION          = 0x51,
	SC_READ_TRACK_INFORMATION         = 0x52,
	SC_XDREAD                         = 0x52,
	SC_RESERVE_TRACK                  = 0x53,
	SC_SEND_OPC_INFORMATION           = 0x54,
	/// <summary>
	/// 0x55 lies in group 2: 0x55 &gt;&gt; 5 = 2, still a 10-byte descriptor, which matches the _10
	/// suffix.
	/// </summary>
	SC_MODE_SELECT_10                 = 0x55,
	SC_RESERVE_10                     = 0x56,
	SC_RELEASE_10                     = 0x57,
	SC_REPAIR_TRACK                   = 0x58,
	SC_READ_MASTER_CUE                = 0x59,
	SC_MODE_SENSE_10                  = 0x5A,
	SC_CLOSE_TRACK_SESSION            = 0x5B,
	SC_READ_BUFFER_CAPACITY           = 0x5C,
	SC_SEND_CUE_SHEET                 = 0x5D,
	SC_PERSISTENT_RESERVE_IN          = 0x5E,
	SC_PERSISTENT_RESERVE_OUT         = 0x5F,
	/// <summary>
	/// This is the first group 4 opcode: 0x80 &gt;&gt; 5 = 4, which gives a 16-byte descriptor.
	/// Group 3, opcodes 0x60 to 0x7F, has no members.
	/// </summary>
	SC_XDWRITE_EXTENDED               = 0x80,
	SC_REBUILD                        = 0x81,
	SC_REGENERATE                     = 0x82,
	SC_EXTENDED_COPY                  = 0x83,
	SC_RECEIVE_COPY_RESULTS           = 0x84,
	/// <summary>
	/// 0xA0 &gt;&gt; 5 = 5 starts group 5, where descriptors are 12 bytes; opcodes in this group
	/// fill the rest of the enum.
	/// </summary>
	SC_REPORT_LUNS                    = 0xA0,
	SC_BLANK                          = 0xA1,
	SC_SEND_EVENT                     = 0xA2,
	SC_REPORT_DEVICE_IDENTIFIER       = 0xA3,
	SC_SEND_KEY                       = 0xA3,
	SC_REPORT_KEY                     = 0xA4,
	SC_SET_DEVICE_IDENTIFIER          = 0xA4,
	SC_PLAY_AUDIO_12                  = 0xA5,
	SC_LOAD_UNLOAD_MEDIUM             = 0xA6,
	SC_MOVE_MEDIUM_ATTACHED           = 0xA7,
	SC_SET_READ_AHEAD                 = 0xA7,
	SC_READ_12                        = 0xA8,
	SC_PLAY_RELATIVE_12               = 0xA9,
	SC_WRITE_12                       = 0xAA,
	SC_ERASE_12                       = 0xAC,
	SC_GET_PERFORMANCE                = 0xAC,
	SC_READ_DVD_STRUCTURE             = 0xAD,
	SC_WRITE_AND_VERIFY_12            = 0xAE,
	SC_VERIFY_12                      = 0xAF,
	SC_SEARCH_DATA_HIGH_12            = 0xB0,
	SC_SEARCH_DATA_EQUAL_12           = 0xB1,
	SC_SEARCH_DATA_LOW_12             = 0xB2,
	SC_SET_LIMITS_12                  = 0xB3,
	SC_READ_ELEMENT_STATUS_ATTACHED   = 0xB4,
	SC_SET_STREAMING                  = 0xB6,
	SC_READ_DEFECT_DATA_12            = 0xB7,
	SC_READ_CD_MSF                    = 0xB9,
	SC_SCAN_MMC                       = 0xBA,
	SC_SET_CD_SPEED                   = 0xBB,
	SC_PLAY_CD                        = 0xBC,
	SC_MECHANISM_STATUS               = 0xBD,
	SC_READ_CD                        = 0xBE,
	/// <summary>
	/// 0xBF is the top of group 5 and the highest value here. The trailing comma lets a new member
	/// follow without editing this line.
	/// </summary>
	SC_SEND_DVD_STRUCTURE             = 0xBF,
}
