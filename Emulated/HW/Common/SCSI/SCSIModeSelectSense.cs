/*
 * Page codes for SCSI MODE SELECT and MODE SENSE, naming the block of parameters a command reads
 * or writes. Several names share a code because the meaning of a page depends on the device type.
 */
namespace Emulated.HW.Common.SCSI;

/// <summary>
/// Codes fit in six bits, 0x00 to 0x3F, because in the MODE SENSE descriptor the top two bits of
/// the page byte hold the page control field. Mask that byte with 0x3F before comparing it with
/// these values.
/// </summary>
public enum SCSIModeSelectSense : byte {
	SPC_VENDOR_SPECIFIC =                        0x00,
	SPC_READ_WRITE_ERROR_RECOVERY_PAGE =         0x01,
	SPC_READ_ERROR_RECOVERY_PAGE =               0x01,
	SPC_DISCONNECT_RECONNECT_PAGE =              0x02,
	SPC_FORMAT_DEVICE_PAGE =                     0x03,
	SPC_PARALLEL_PRINTER_INTERFACE_PAGE =        0x03,
	SPC_MEASUREMENT_UNITS_PAGE =                 0x03,
	SPC_RIGID_DISK_GEOMETRY_PAGE =               0x04,
	SPC_SERIAL_PRINTER_INTERFACE_PAGE =          0x04,
	SPC_FLEXIBLE_DISK_PAGE =                     0x05,
	SPC_PRINTER_OPTIONS_PAGE =                   0x05,
	SPC_OPTICAL_MEMORY_PAGE =                    0x06,
	SPC_VERIFY_ERROR_RECOVERY_PAGE =             0x07,
	SPC_CACHING_PAGE =                           0x08,
	SPC_PERIPHERAL_DEVICE_PAGE =                 0x09,
	SPC_CONTROL_MODE_PAGE =                      0x0a,
	SPC_MEDIUM_TYPES_SUPPORTED_PAGE =            0x0b,
	SPC_NOTCH_AND_PARTITION_PAGE =               0x0c,
	SPC_DIRECT_ACCESS_POWER_CONDITION_PAGE =     0x0d,
	SPC_CD_ROM_PAGE =                            0x0d,
	SPC_CD_ROM_AUDIO_CONTROL_PAGE =              0x0e,
	SPC_DATA_COMPRESSION_PAGE =                  0x0f,
	SPC_XOR_CONTROL_MODE_PAGE =                  0x10,
	SPC_DEVICE_CONFIGURATION_PAGE =              0x10,
	SPC_MEDIUM_PARTITION_PAGE_1   =              0x11,
	SPC_MEDIUM_PARTITION_PAGE_2   =              0x12,
	SPC_MEDIUM_PARTITION_PAGE_3   =              0x13,
	SPC_MEDIUM_PARTITION_PAGE_4   =              0x14,
	SPC_POWER_CONDITION_PAGE =                   0x1A,
	SPC_INFORMATIONAL_EXCEPTIONS_CONTROL_PAGE =  0x1C,
	SPC_ELEMENT_ADDRESS_ASSIGNMENT_PAGE =        0x1D,
	SPC_TRANSPORT_GEOMETRY_PARAMETERS_PAGE =     0x1E,
	SPC_DEVICE_CAPABILITIES_PAGE =               0x1F,
	/// <summary>
	/// 0x3F asks MODE SENSE for every supported page in one reply.
	/// </summary>
	SPC_RETURN_ALL_MODE_PAGES =                  0x3f
}
