/*
 * Byte-sized bit flags for an auxiliary status register, where bit 0 is NotUsed and bits 1 to 7
 * carry status.
 */
using System;

namespace Emulated.HW.NCR.SCSI.NCR5386
{
    [Flags]
    public enum AuxilaryStatusRegisterFlags : byte
    {
        NotUsed = 0x01,

        TransferCounterZero = 0x02,
        Paused = 0x04,
        IO = 0x08,
        CD = 0x10,
        MSG = 0x20,
        ParityError = 0x40,
        DataRegisterFull = 0x80,
    }
}
