/*
 * Names the SCSI additional sense code and qualifier pairs that a target reports after a failed or
 * notable command, one 16-bit value per condition. Each member packs the additional sense code
 * (ASC) into bits 8 to 15 and the qualifier (ASCQ) into bits 0 to 7, so a caller splits a member
 * into two bytes of sense data rather than using it whole. Members are grouped by ASC and listed
 * in non-decreasing order of value. Nothing in the enum holds the sense key, which a caller must
 * supply separately.
 */
namespace Emulated.HW.Common.SCSI;

/// <summary>
/// The underlying type is uint although every value fits in 16 bits, so a cast to ushort keeps the
/// whole code. To fill sense data, take ASC as (uint)code &gt;&gt; 8 and ASCQ as (uint)code &amp;
/// 0xFF. For example, 0x0C01 gives ASC 0x0C and ASCQ 0x01, which go in bytes 12 and 13 of
/// fixed-format sense data. The reverse is (asc &lt;&lt; 8) | ascq.
/// </summary>
public enum SCSIAdditionalSenseCodes : uint {
	/// <summary>
	/// Value zero, so default(SCSIAdditionalSenseCodes) and a freshly zeroed field both read as
	/// this member. ASC 0x00 with ASCQ 0x00 means there is no detail beyond the sense key.
	/// </summary>
	SKC_NO_ADDITIONAL_SENSE_INFORMATION                                        = 0x0000,
	/// <summary>
	/// ASC 0x00 also carries conditions that are not errors. Qualifiers 0x01 to 0x06 differ from
	/// the member above only in the low byte, so a check of the high byte alone cannot tell them
	/// apart from no sense.
	/// </summary>
	SKC_FILEMARK_DETECTED										               = 0x0001,
	SKC_END_OF_PARTITION_MEDIUM_DETECTED                                       = 0x0002,
	SKC_SETMARK_DETECTED					                                   = 0x0003,
	SKC_BEGINNING_OF_PARTITION_MEDIUM_DETECTED                                 = 0x0004,
	SKC_END_OF_DATA_DETECTED                                                   = 0x0005,
	SKC_IO_PROCESS_TERMINATED				                                   = 0x0006,
	/// <summary>
	/// Qualifiers 0x11 to 0x15 under ASC 0x00 report audio play state; for example, 0x0013 splits
	/// into ASC 0x00 and ASCQ 0x13. Qualifiers 0x07 to 0x10 have no name, so a raw value in that
	/// range is still a valid cast, but Enum.IsDefined returns false for it and ToString yields the
	/// number.
	/// </summary>
	SKC_AUDIO_PLAY_OPERATION_IN_PROGRESS	                                   = 0x0011,
	SKC_AUDIO_PLAY_OPERATION_PAUSED			                                   = 0x0012,
	SKC_AUDIO_PLAY_OPERATION_SUCCESSFULLY_COMPLETED		                       = 0x0013,
	SKC_AUDIO_PLAY_OPERATION_STOPPED_DUE_TO_ERROR			                   = 0x0014,
	SKC_NO_CURRENT_AUDIO_STATUS_TO_RETURN	                                   = 0x0015,
	SKC_OPERATION_IN_PROGRESS				                                   = 0x0016,
	SKC_CLEANING_REQUESTED					                                   = 0x0017,
	/// <summary>
	/// This is the first member with a nonzero ASC: 0x0100 is ASC 0x01 with ASCQ 0x00. From here
	/// on, most families start with qualifier 0x00 as their general form and add more specific
	/// qualifiers after it.
	/// </summary>
	SKC_NO_INDEX_SECTOR_SIGNAL				                                   = 0x0100,
	SKC_NO_SEEK_COMPLETE					                                   = 0x0200,
	SKC_PERIPHERAL_DEVICE_WRITE_FAULT		                                   = 0x0300,
	SKC_NO_WRITE_CURRENT					                                   = 0x0301,
	SKC_EXCESSIVE_WRITE_ERRORS				                                   = 0x0302,
	/// <summary>
	/// ASC 0x04 covers a logical unit that is not ready, and the qualifier says why. Qualifiers
	/// 0x05 and 0x06 are skipped, so 0x0407 follows 0x0404 directly.
	/// </summary>
	SKC_LOGICAL_UNIT_NOT_READY_CAUSE_NOT_REPORTABLE		                       = 0x0400,
	SKC_LOGICAL_UNIT_IS_IN_PROCESS_OF_BECOMING_READY	                       = 0x0401,
	SKC_LOGICAL_UNIT_NOT_READY_INITIALIZING_COMMAND_REQUIRED	               = 0x0402,
	SKC_LOGICAL_UNIT_NOT_READY_MANUAL_INTERVENTION_REQUIRED	                   = 0x0403,
	SKC_LOGICAL_UNIT_NOT_READY_FORMAT_IN_PROGRESS		                       = 0x0404,
	SKC_LOGICAL_UNIT_NOT_READY_OPERATION_IN_PROGRESS	                       = 0x0407,
	SKC_LOGICAL_UNIT_DOES_NOT_RESPOND_TO_SELECTION		                       = 0x0500,
	SKC_NO_REFERENCE_POSITION_FOUND			                                   = 0x0600,
	SKC_MULTIPLE_PERIPHERAL_DEVICES_SELECTED                                   = 0x0700,
	SKC_LOGICAL_UNIT_COMMUNICATION_FAILURE				                       = 0x0800,
	SKC_LOGICAL_UNIT_COMMUNICATION_TIME_OUT				                       = 0x0801,
	SKC_LOGICAL_UNIT_COMMUNICATION_PARITY_ERROR			                       = 0x0802,
	SKC_TRACK_FOLLOWING_ERROR				                                   = 0x0900,
	SKC_TRACKING_SERVO_FAILURE				                                   = 0x0901,
	SKC_FOCUS_SERVO_FAILURE					                                   = 0x0902,
	SKC_SPINDLE_SERVO_FAILURE				                                   = 0x0903,
	SKC_HEAD_SELECT_FAULT					                                   = 0x0904,
	/// <summary>
	/// ASC 0x0A has only the 0x00 qualifier.
	/// </summary>
	SKC_ERROR_LOG_OVERFLOW						                               = 0x0A00,
	SKC_WARNING							                                       = 0x0B00,
	/// <summary>
	/// ASC 0x0B is a warning family; 0x0B01 adds the temperature case as qualifier 0x01 under the
	/// general 0x0B00.
	/// </summary>
	SKC_WARNING_SPECIFIC_TEMPERATURE_EXCEEDED		       	                   = 0x0B01,
	SKC_WRITE_ERROR					                                           = 0x0C00,
	SKC_WRITE_ERROR_RECOVERED_WITH_AUTO_REALLOCATION		                   = 0x0C01,
	SKC_WRITE_ERROR_AUTO_REALLOCATION_FAILED			                       = 0x0C02,
	SKC_WRITE_ERROR_RECOMMEND_REASSIGNMENT				                       = 0x0C03,
	SKC_COMPRESSION_CHECK_MISCOMPARE_ERROR        		                       = 0x0C04,
	SKC_DATA_EXPANSION_OCCURRED_DURING_COMPRESSION         		               = 0x0C05,
	SKC_BLOCK_NOT_COMPRESSABLE         				                           = 0x0C06,
	/// <summary>
	/// ASC values 0x0D to 0x0F have no members, so the list jumps from the 0x0C write-error family
	/// to 0x1000.
	/// </summary>
	SKC_ID_CRC_OR_ECC_ERROR						                               = 0x1000,
	/// <summary>
	/// The 0x11 family holds unrecovered read errors, with every qualifier from 0x00 through 0x0E
	/// named; for example, 0x110B splits into ASC 0x11 and ASCQ 0x0B.
	/// </summary>
	SKC_UNRECOVERED_READ_ERROR						                           = 0x1100,
	SKC_READ_RETRIES_EXHAUSTED				                                   = 0x1101,
	SKC_ERROR_TOO_LONG_TO_CORRECT				                               = 0x1102,
	SKC_MULTIPLE_READ_ERRORS					                               = 0x1103,
	SKC_UNRECOVERED_READ_ERROR_AUTO_REALLOCATE_FAILED		                   = 0x1104,
	SKC_L_EC_UNCORRECTABLE_ERROR				                               = 0x1105,
	SKC_CIRC_UNRECOVERED_ERROR					                               = 0x1106,
	SKC_DATA_RESYNCHRONIZATION_ERROR				                           = 0x1107,
	SKC_INCOMPLETE_BLOCK_READ					                               = 0x1108,
	SKC_NO_GAP_FOUND						                                   = 0x1109,
	SKC_MISCORRECTED_ERROR					                                   = 0x110A,
	SKC_UNRECOVERED_READ_ERROR_RECOMMEND_REASSIGNMENT	                       = 0x110B,
	SKC_UNRECOVERED_READ_ERROR_RECOMMEND_REWRITE		                       = 0x110C,
	SKC_DECOMPRESSION_CRC_ERROR				                                   = 0x110D,
	SKC_CANNOT_DECOMPRESS_USING_DECLARED_ALGORITHM	                           = 0x110E,
	SKC_ADDRESS_MARK_NOT_FOUND_FOR_ID_FIELD			                           = 0x1200,
	SKC_ADDRESS_MARK_NOT_FOUND_FOR_DATA_FIELD			                       = 0x1300,
	SKC_RECORDED_ENTITY_NOT_FOUND					                           = 0x1400,
	SKC_RECORD_NOT_FOUND						                               = 0x1401,
	SKC_FILEMARK_OR_SETMARK_NOT_FOUND				                           = 0x1402,
	SKC_END_OF_DATA_NOT_FOUND					                               = 0x1403,
	SKC_BLOCK_SEQUENCE_ERROR					                               = 0x1404,
	SKC_RECORD_NOT_FOUND_RECOMMEND_REASSIGNMENT		                           = 0x1405,
	SKC_RECORD_NOT_FOUND_DATA_AUTO_REALLOCATED		                           = 0x1406,
	SKC_RANDOM_POSITIONING_ERROR					                           = 0x1500,
	SKC_MECHANICAL_POSITIONING_ERROR				                           = 0x1501,
	SKC_POSITIONING_ERROR_DETECTED_BY_READ_OF_MEDIUM	                       = 0x1502,
	SKC_DATA_SYNCHRONIZATION_MARK_ERROR				                           = 0x1600,
	SKC_DATA_SYNCHRONIZATION_ERROR_DATA_REWRITTEN		                       = 0x1601,
	SKC_DATA_SYNCHRONIZATION_ERROR_RECOMMEND_REWRITE	                       = 0x1602,
	SKC_DATA_SYNCHRONIZATION_ERROR_DATA_AUTO_REALLOCATED	                   = 0x1603,
	SKC_DATA_SYNCHRONIZATION_ERROR_RECOMMEND_REASSIGNMENT	                   = 0x1604,
	/// <summary>
	/// ASC 0x17 and ASC 0x18 both describe data recovered after trouble. The 0x17 qualifiers cover
	/// recovery without error correction, the 0x18 qualifiers cover recovery with it, and each
	/// qualifier names the method or the follow-up action.
	/// </summary>
	SKC_RECOVERED_DATA_WITH_NO_ERROR_CORRECTION_APPLIED	                       = 0x1700,
	SKC_RECOVERED_DATA_WITH_RETRIES				                               = 0x1701,
	SKC_RECOVERED_DATA_WITH_POSITIVE_HEAD_OFFSET			                   = 0x1702,
	SKC_RECOVERED_DATA_WITH_NEGATIVE_HEAD_OFFSET			                   = 0x1703,
	SKC_RECOVERED_DATA_WITH_RETRIES_AND_OR_CIRC_APPLIED	                       = 0x1704,
	SKC_RECOVERED_DATA_USING_PREVIOUS_SECTOR_ID		                           = 0x1705,
	SKC_RECOVERED_DATA_WITHOUT_ECC_DATA_AUTO_REALLOCATED	                   = 0x1706,
	SKC_RECOVERED_DATA_WITHOUT_ECC_RECOMMEND_REASSIGNMENT	                   = 0x1707,
	SKC_RECOVERED_DATA_WITHOUT_ECC_RECOMMEND_REWRITE	                       = 0x1708,
	SKC_RECOVERED_DATA_WITHOUT_ECC_DATA_REWRITTEN			                   = 0x1709,
	SKC_RECOVERED_DATA_WITH_ERROR_CORRECTION_APPLIED	                       = 0x1800,
	SKC_RECOVERED_DATA_WITH_ERROR_CORRECTION_RETRIES_APPLIED	               = 0x1801,
	SKC_RECOVERED_DATA_DATA_AUTO_REALLOCATED			                       = 0x1802,
	SKC_RECOVERED_DATA_WITH_CIRC					                           = 0x1803,
	SKC_RECOVERED_DATA_WITH_L_EC					                           = 0x1804,
	SKC_RECOVERED_DATA_RECOMMEND_REASSIGNMENT			                       = 0x1805,
	SKC_RECOVERED_DATA_RECOMMEND_REWRITE				                       = 0x1806,
	SKC_RECOVERED_DATA_WITH_ECC_DATA_REWRITTEN			                       = 0x1807,
	SKC_DEFECT_LIST_ERROR						                               = 0x1900,
	SKC_DEFECT_LIST_NOT_AVAILABLE					                           = 0x1901,
	SKC_DEFECT_LIST_ERROR_IN_PRIMARY_LIST				                       = 0x1902,
	SKC_DEFECT_LIST_ERROR_IN_GROWN_LIST				                           = 0x1903,
	/// <summary>
	/// ASC 0x1A through 0x1F are mostly single-qualifier families, each with only qualifier 0x00,
	/// apart from 0x1C, which has three.
	/// </summary>
	SKC_PARAMETER_LIST_LENGTH_ERROR				                               = 0x1A00,
	SKC_SYNCHRONOUS_DATA_TRANSFER_ERROR				                           = 0x1B00,
	SKC_DEFECT_LIST_NOT_FOUND					                               = 0x1C00,
	SKC_PRIMARY_DEFECT_LIST_NOT_FOUND				                           = 0x1C01,
	SKC_GROWN_DEFECT_LIST_NOT_FOUND				                               = 0x1C02,
	SKC_MISCOMPARE_DURING_VERIFY_OPERATION				                       = 0x1D00,
	SKC_RECOVERED_ID_WITH_ECC_CORRECTION						               = 0x1E00,
	SKC_PARTIAL_DEFECT_LIST_TRANSFER						                   = 0x1F00,
	/// <summary>
	/// ASC 0x20 to 0x26 describe problems with the command or its parameters rather than with the
	/// medium. The enum carries no sense key, so the code that raises one of these chooses the key
	/// itself.
	/// </summary>
	SKC_INVALID_COMMAND_OPERATION_CODE			                               = 0x2000,
	SKC_LOGICAL_BLOCK_ADDRESS_OUT_OF_RANGE			                           = 0x2100,
	SKC_INVALID_ELEMENT_ADDRESS					                               = 0x2101,
	SKC_ILLEGAL_FUNCTION						                               = 0x2200,
	SKC_INVALID_FIELD_IN_CDB					                               = 0x2400,
	SKC_LOGICAL_UNIT_NOT_SUPPORTED				                               = 0x2500,
	SKC_INVALID_FIELD_IN_PARAMETER_LIST				                           = 0x2600,
	SKC_PARAMETER_NOT_SUPPORTED					                               = 0x2601,
	SKC_PARAMETER_VALUE_INVALID					                               = 0x2602,
	SKC_THRESHOLD_PARAMETERS_NOT_SUPPORTED				                       = 0x2603,
	SKC_INVALID_RELEASE_OF_ACTIVE_PERSISTENT_RESERVATION	                   = 0x2604,
	SKC_WRITE_PROTECTED						                                   = 0x2700,
	/// <summary>
	/// ASC 0x28 and 0x29 report a changed medium and a reset. 0x2900 is the general reset form, and
	/// 0x2901 to 0x2903 name the specific cause.
	/// </summary>
	SKC_NOT_READY_TO_READY_TRANSITION_MEDIUM_MAY_HAVE_CHANGED	               = 0x2800,
	SKC_IMPORT_OR_EXPORT_ELEMENT_ACCESSED				                       = 0x2801,
	SKC_POWER_ON_RESET_OR_BUS_DEVICE_RESET_OCCURRED		                       = 0x2900,
	SKC_POWER_ON_OCCURRED						                               = 0x2901,
	SKC_SCSI_BUS_RESET_OCCURRED					                               = 0x2902,
	SKC_SCSI_BUS_DEVICE_RESET_FUNCTION_OCCURRED			                       = 0x2903,
	/// <summary>
	/// ASC 0x2A groups changed parameters. Qualifiers 0x01 and 0x02 name which kind changed, and
	/// 0x03 covers preempted reservations.
	/// </summary>
	SKC_PARAMETERS_CHANGED						                               = 0x2A00,
	SKC_MODE_PARAMETERS_CHANGED					                               = 0x2A01,
	SKC_LOG_PARAMETERS_CHANGED					                               = 0x2A02,
	SKC_RESERVATIONS_PREEMPTED					                               = 0x2A03,
	SKC_COPY_CANNOT_EXECUTE_SINCE_HOST_CANNOT_DISCONNECT	                       = 0x2B00,
	SKC_COMMAND_SEQUENCE_ERROR					                               = 0x2C00,
	SKC_TOO_MANY_WINDOWS_SPECIFIED					                           = 0x2C01,
	SKC_INVALID_COMBINATION_OF_WINDOWS_SPECIFIED			                   = 0x2C02,
	SKC_OVERWRITE_ERROR_ON_UPDATE_IN_PLACE				                       = 0x2D00,
	SKC_COMMANDS_CLEARED_BY_ANOTHER_INITIATOR			                       = 0x2F00,
	SKC_INCOMPATIBLE_MEDIUM_INSTALLED				                           = 0x3000,
	SKC_CANNOT_READ_MEDIUM_UNKNOWN_FORMAT				                       = 0x3001,
	SKC_CANNOT_READ_MEDIUM_INCOMPATIBLE_FORMAT			                       = 0x3002,
	SKC_CLEANING_CARTRIDGE_INSTALLED				                           = 0x3003,
	SKC_CANNOT_WRITE_MEDIUM_UNKNOWN_FORMAT				                       = 0x3004,
	SKC_CANNOT_WRITE_MEDIUM_INCOMPATIBLE_FORMAT			                       = 0x3005,
	SKC_CANNOT_FORMAT_MEDIUM_INCOMPATIBLE_MEDIUM			                   = 0x3006,
	SKC_CLEANING_FAILURE						                               = 0x3007,
	SKC_MEDIUM_FORMAT_CORRUPTED					                               = 0x3100,
	SKC_FORMAT_COMMAND_FAILED					                               = 0x3101,
	SKC_NO_DEFECT_SPARE_LOCATION_AVAILABLE				                       = 0x3200,
	SKC_DEFECT_LIST_UPDATE_FAILURE					                           = 0x3201,
	SKC_TAPE_LENGTH_ERROR						                               = 0x3300,
	SKC_RIBBON_INK_OR_TONER_FAILURE				                               = 0x3600,
	SKC_ROUNDED_PARAMETER						                               = 0x3700,
	SKC_SAVING_PARAMETERS_NOT_SUPPORTED			                               = 0x3900,
	SKC_MEDIUM_NOT_PRESENT						                               = 0x3A00,
	/// <summary>
	/// The 0x3B family runs through qualifiers 0x00 to 0x0E and then 0x11 to 0x15, leaving 0x0F and
	/// 0x10 unnamed. It mixes tape, printer and medium-changer positioning conditions under one
	/// ASC.
	/// </summary>
	SKC_SEQUENTIAL_POSITIONING_ERROR				                           = 0x3B00,
	SKC_TAPE_POSITION_ERROR_AT_BEGINNING_OF_MEDIUM		                       = 0x3B01,
	SKC_TAPE_POSITION_ERROR_AT_END_OF_MEDIUM			                       = 0x3B02,
	SKC_TAPE_OR_ELECTRONIC_VERTICAL_FORMS_UNIT_NOT_READY	                   = 0x3B03,
	SKC_SLEW_FAILURE						                                   = 0x3B04,
	SKC_PAPER_JAM							                                   = 0x3B05,
	SKC_FAILED_TO_SENSE_TOP_OF_FORM				                               = 0x3B06,
	SKC_FAILED_TO_SENSE_BOTTOM_OF_FORM			                               = 0x3B07,
	SKC_REPOSITION_ERROR						                               = 0x3B08,
	SKC_READ_PAST_END_OF_MEDIUM					                               = 0x3B09,
	SKC_READ_PAST_BEGINNING_OF_MEDIUM				                           = 0x3B0A,
	SKC_POSITION_PAST_END_OF_MEDIUM				                               = 0x3B0B,
	SKC_POSITION_PAST_BEGINNING_OF_MEDIUM				                       = 0x3B0C,
	SKC_MEDIUM_DESTINATION_ELEMENT_FULL				                           = 0x3B0D,
	SKC_MEDIUM_SOURCE_ELEMENT_EMPTY				                               = 0x3B0E,
	SKC_MEDIUM_MAGAZINE_NOT_ACCESSIBLE				                           = 0x3B11,
	SKC_MEDIUM_MAGAZINE_REMOVED					                               = 0x3B12,
	SKC_MEDIUM_MAGAZINE_INSERTED					                           = 0x3B13,
	SKC_MEDIUM_MAGAZINE_LOCKED					                               = 0x3B14,
	SKC_MEDIUM_MAGAZINE_UNLOCKED				                               = 0x3B15,
	SKC_INVALID_BITS_IN_IDENTIFY_MESSAGE			                           = 0x3D00,
	SKC_LOGICAL_UNIT_HAS_NOT_SELF_CONFIGURED_YET	                           = 0x3E00,
	/// <summary>
	/// 0x3F00 is the general form of changed target conditions, and 0x3F01 to 0x3F03 name what
	/// changed.
	/// </summary>
	SKC_TARGET_OPERATING_CONDITIONS_HAVE_CHANGED	                           = 0x3F00,
	SKC_MICROCODE_HAS_BEEN_CHANGED				                               = 0x3F01,
	SKC_CHANGED_OPERATING_DEFINITION				                           = 0x3F02,
	SKC_INQUIRY_DATA_HAS_CHANGED					                           = 0x3F03,
	/// <summary>
	/// Two members share 0x4000, and C# treats their names as equal values. A switch cannot list
	/// both as separate case labels, and ToString on 0x4000 may return either name.
	/// </summary>
	SKC_RAM_FAILURE							                                   = 0x4000,
	SKC_DIAGNOSTIC_FAILURE_ON_COMPONENT_NN			                           = 0x4000,
	SKC_DATA_PATH_FAILURE						                               = 0x4100,
	SKC_POWER_ON_OR_SELF_TEST_FAILURE				                           = 0x4200,
	SKC_MESSAGE_ERROR						                                   = 0x4300,
	SKC_INTERNAL_TARGET_FAILURE					                               = 0x4400,
	SKC_SELECT_OR_RESELECT_FAILURE				                               = 0x4500,
	SKC_UNSUCCESSFUL_SOFT_RESET					                               = 0x4600,
	SKC_SCSI_PARITY_ERROR						                               = 0x4700,
	SKC_INITIATOR_DETECTED_ERROR_MESSAGE_RECEIVED	                           = 0x4800,
	SKC_INVALID_MESSAGE_ERROR					                               = 0x4900,
	SKC_COMMAND_PHASE_ERROR						                               = 0x4A00,
	SKC_DATA_PHASE_ERROR						                               = 0x4B00,
	SKC_LOGICAL_UNIT_FAILED_SELF_CONFIGURATION			                       = 0x4C00,
	/// <summary>
	/// This name ends in _NN, but its stored value is ASC 0x4D with ASCQ 0x00.
	/// </summary>
	SKC_TAGGED_OVERLAPPED_COMMANDS_NN				                           = 0x4D00,
	SKC_OVERLAPPED_COMMANDS_ATTEMPTED				                           = 0x4E00,
	SKC_WRITE_APPEND_ERROR						                               = 0x5000,
	SKC_WRITE_APPEND_POSITION_ERROR				                               = 0x5001,
	SKC_POSITION_ERROR_RELATED_TO_TIMING				                       = 0x5002,
	SKC_ERASE_FAILURE							                               = 0x5100,
	SKC_CARTRIDGE_FAULT							                               = 0x5200,
	SKC_MEDIA_LOAD_OR_EJECT_FAILED				                               = 0x5300,
	SKC_UNLOAD_TAPE_FAILURE						                               = 0x5301,
	SKC_MEDIUM_REMOVAL_PREVENTED					                           = 0x5302,
	SKC_SCSI_TO_HOST_SYSTEM_INTERFACE_FAILURE			                       = 0x5400,
	/// <summary>
	/// ASC 0x55 covers resource failures; 0x5501 narrows it to a full buffer.
	/// </summary>
	SKC_SYSTEM_RESOURCE_FAILURE					                               = 0x5500,
	SKC_SYSTEM_BUFFER_FULL						                               = 0x5501,
	SKC_UNABLE_TO_RECOVER_TABLE_OF_CONTENTS			                           = 0x5700,
	SKC_GENERATION_DOES_NOT_EXIST				                               = 0x5800,
	SKC_UPDATED_BLOCK_READ						                               = 0x5900,
	SKC_OPERATOR_REQUEST_OR_STATE_CHANGE_INPUT			                       = 0x5A00,
	SKC_OPERATOR_MEDIUM_REMOVAL_REQUEST				                           = 0x5A01,
	SKC_OPERATOR_SELECTED_WRITE_PROTECT				                           = 0x5A02,
	SKC_OPERATOR_SELECTED_WRITE_PERMIT				                           = 0x5A03,
	SKC_LOG_EXCEPTION							                               = 0x5B00,
	SKC_THRESHOLD_CONDITION_MET					                               = 0x5B01,
	SKC_LOG_COUNTER_AT_MAXIMUM					                               = 0x5B02,
	SKC_LOG_LIST_CODES_EXHAUSTED				                               = 0x5B03,
	SKC_RPL_STATUS_CHANGE						                               = 0x5C00,
	SKC_SPINDLES_SYNCHRONIZED					                               = 0x5C01,
	SKC_SPINDLES_NOT_SYNCHRONIZED				                               = 0x5C02,
	SKC_FAILURE_PREDICTION_THRESHOLD_EXCEEDED			                       = 0x5D00,
	/// <summary>
	/// Qualifier 0xFF is the highest possible low byte, so this member splits into ASC 0x5D and
	/// ASCQ 0xFF. No names lie between it and the 0x5D00 member.
	/// </summary>
	SKC_FAILURE_PREDICTION_THRESHOLD_EXCEEDED_FALSE	                           = 0x5DFF,
	/// <summary>
	/// ASC 0x5E reports power conditions. Qualifiers 0x01 to 0x04 say whether idle or standby was
	/// entered by a timer or by a command.
	/// </summary>
	SKC_LOW_POWER_CONDITION_ON					                               = 0x5E00,
	SKC_IDLE_CONDITION_ACTIVATED_BY_TIMER			                           = 0x5E01,
	SKC_STANDBY_CONDITION_ACTIVATED_BY_TIMER			                       = 0x5E02,
	SKC_IDLE_CONDITION_ACTIVATED_BY_COMMAND			                           = 0x5E03,
	SKC_STANDBY_CONDITION_ACTIVATED_BY_COMMAND			                       = 0x5E04,
	/// <summary>
	/// ASC 0x5F has no member; 0x60 to 0x65 cover lamp, video, scan-head, track and voltage
	/// conditions.
	/// </summary>
	SKC_LAMP_FAILURE							                               = 0x6000,
	SKC_VIDEO_ACQUISITION_ERROR					                               = 0x6100,
	SKC_UNABLE_TO_ACQUIRE_VIDEO					                               = 0x6101,
	SKC_OUT_OF_FOCUS							                               = 0x6102,
	SKC_SCAN_HEAD_POSITIONING_ERROR				                               = 0x6200,
	SKC_END_OF_USER_AREA_ENCOUNTERED_ON_THIS_TRACK		                       = 0x6300,
	SKC_ILLEGAL_MODE_FOR_THIS_TRACK				                               = 0x6400,
	SKC_VOLTAGE_FAULT							                               = 0x6500,
	/// <summary>
	/// The last two families, ASC 0x70 and 0x71, come after a gap from 0x66 to 0x6F. 0x7000 stores
	/// qualifier 0x00.
	/// </summary>
	SKC_DECOMPRESSION_EXCEPTION_SHORT_ALGORITHM_ID_OF_NN	                   = 0x7000,
	/// <summary>
	/// The final member has no trailing comma, so a member added after it needs one inserted here.
	/// Keeping new members in order of value keeps the ASC grouping readable.
	/// </summary>
	SKC_DECOMPRESSION_EXCEPTION_LONG_ALGORITHM_ID		                       = 0x7100
}
