/*
 * Bit masks for the SCSI bus control signals, plus bus phases built from the I/O, C/D and MSG
 * bits, which a caller reads as (signals & S_PHASE_MASK).
 */
namespace Emulated.HW.Common.SCSI;

public enum SCSIControl : uint {
	S_INP = 1 << 0,
	S_CTL = 1 << 1,
	S_MSG = 1 << 2,
	S_BSY = 1 << 3,
	S_SEL = 1 << 4,
	S_REQ = 1 << 5,
	S_ACK = 1 << 6,
	S_ATN = 1 << 7,
	S_RST = 1 << 8,
	S_ALL = S_INP | S_CTL | S_MSG | S_RST | S_ACK | S_BSY | S_REQ | S_SEL | S_ATN,
	
	/// <summary>
	/// This value is zero, so HasFlag cannot detect it; compare the masked value instead.
	/// </summary>
	S_PHASE_DATA_OUT  = 0,
	S_PHASE_DATA_IN   = (S_INP),
	S_PHASE_COMMAND   = (S_CTL),
	S_PHASE_STATUS    = (S_INP | S_CTL),
	S_PHASE_MSG_OUT   = (S_MSG | S_CTL),
	S_PHASE_MSG_IN    = (S_INP | S_MSG | S_CTL),
	S_PHASE_MASK      = (S_INP | S_MSG | S_CTL)
}
