using System;

namespace Emulated.HW.NCR.SCSI.NCR5380
{
    /// <summary>
    /// IC_TEST and IC_AIP share bit 6, so their meaning depends on direction; the enum is an int,
    /// not a byte.
    /// </summary>
    [Flags]
    internal enum icmd_mask
    {
/* offset 01 */
        IC_RST = (1 << 7), // Reset
        IC_TEST = (1 << 6), // Test Mode (CA + CB)
        IC_AIP = (1 << 6), // Arbitration In Progress (CA)
        IC_LA = (1 << 5), // Lost Arbitration (CA only)
        IC_ACK = (1 << 4), // Acknowledge (CB only)
        IC_BSY = (1 << 3), // Busy (CB only)
        IC_SEL = (1 << 2), // Select (CB only)
        IC_ATN = (1 << 1), // Attention (CB only)
        IC_DBUS = (1 << 0), // Data Bus (CB only)
        /// <summary>
        /// PHASE leaves out bits 5 and 6, the read-side status bits LA, AIP and TEST, and WRITE
        /// adds DBUS so only these bits are stored on write.
        /// </summary>
        IC_PHASE = IC_RST | IC_ACK | IC_BSY | IC_SEL | IC_ATN,
        IC_WRITE = (IC_PHASE | IC_DBUS) // Writeable bits
    }
}
