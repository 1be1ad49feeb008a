/*
 * Additional sense code bytes reported for an invalid CDB field, an unsupported logical unit, or
 * missing media.
 */
using System.Security.Cryptography;

namespace Emulated.HW.Common.SCSI
{
    public enum SCSIAdditionalSenseCodeQualifiers : byte
    {       
        SK_ASC_INVALID_FIELD_IN_CDB = 0x24,        
        SK_ASC_LOGICAL_UNIT_NOT_SUPPORTED = 0x25,
        SK_ASC_MEDIUM_NOT_PRESENT = 0x3a
    }
}
