/*
 * Emulates a paper-tape reader that feeds bytes from the file attached to unit 0. When the program
 * writes a control word that requests a read, one byte is fetched at once into a one-character
 * buffer, ready-for-transfer is set, and an interrupt is requested if enabled. Reading the data
 * register returns that byte and clears ready; the status register reports the flags. A
 * device-clear bit rewinds the file, and IDENT turns interrupts off until a control word enables
 * them again.
 */
using System;

using Emulated.HW.Common.CPU;
using Emulated.HW.Common.IO;
using Emulated.HW.Memory;
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.NDBUS
{
    public class NDBusPapertapeReader : NDBusDeviceBase
    {
        internal enum Register
        {
            ReadDataRegister = 0,
            WriteDataBuffer = 1,
            ReadStatusRegister = 2,
            WriteControlWord = 3,
        }

        bool interruptEnabled = false;
        bool readActive = false;
        bool readyForTransfer = false;
        /// <summary>
        /// Holds the last byte read from tape; it stays readable until the next successful read, a
        /// device clear or Reset.
        /// </summary>
        byte characterBuffer = 0;

        public NDBusPapertapeReader(byte thumbwheel, byte maxunits = 1) : base("Papertape reader", maxunits)
        {
            switch (thumbwheel)
            {
                case 0:
                    NDBusAddressBase = Numeric.ParseIntValue("0400");
                    NDBusAddressLength = 4;
                    InterruptLevel = 12;
                    IdentCode = (UInt16)Numeric.ParseIntValue("02");
                    break;
                case 1:
                    NDBusAddressBase = Numeric.ParseIntValue("0404");
                    NDBusAddressLength = 4;
                    InterruptLevel = 12;
                    IdentCode = (UInt16)Numeric.ParseIntValue("022");
                    break;
                default:
                    throw new Exception($"Unexpected thumbweel code {thumbwheel} in {MemoryName}");
            }

            SetMemoryName("Papertape reader " + Numeric.Num2Str(thumbwheel + 1, 4, true));
        }

        public override void Reset()
        {
            interruptEnabled = false;
            readActive = false;
            // Unlike the writer, Reset leaves the reader marked ready for transfer, with an empty
            // buffer.
            readyForTransfer = true;
            characterBuffer = default(byte);
        }

        public override UInt16 Read(int address)
        {
            Register reg = (Register)address;
            UInt16 data = 0;
            switch(reg)
            {
                case Register.ReadDataRegister:
                    data = characterBuffer;
                    // Taking the byte clears ready, so status shows no data until the next
                    // control-word read; the interrupt status is not updated here.
                    readyForTransfer = false;
                    Log($"Read DataRegister= 0x{data:X2}");
                    break;

                case Register.ReadStatusRegister:
                    string s = "";
                    // Status bits are 0x1 interrupt enabled, 0x4 read active and 0x8 ready; for
                    // example, enabled and ready gives 0x09.
                    if (interruptEnabled)
                        data |= 1;

                    if (readActive)
                        data |= 4;

                    if (readyForTransfer)
                        data |= 8;

                    if ((data & 1) != 0)
                        s += "[Interrupt Enabled] ";
                    if ((data & 4) != 0)
                        s += "[Read Active] ";
                    if ((data & 8) != 0)
                        s += "[Ready For Transfer] ";

                    Log($"Read StatusRegister= 0x{data:X2} => {s}");
                    break;
            }
            Log($"Read from {reg} value {Numeric.Num2Str(data, 4)}");
            return data;
        }

        public override void Write(int address, UInt16 value)
        {
            Register reg = (Register)address;
            Log($" Write to {reg} value {Numeric.Num2Str(value, 4)}");

            switch (reg)
            {
                // Data-buffer writes are only logged; nothing is stored.
                case Register.WriteDataBuffer:
                    Log($"Write Databuffer = 0x{value:X2}");
                    break;

                case Register.WriteControlWord:
                    string s = "";
                    if ((value & 0x0001) != 0) s += "[Interrupt Enabled] ";
                    if ((value & 0x0002) != 0) s += "[Not used - 1] ";
                    if ((value & 0x0004) != 0) s += "[Read Active] ";
                    if ((value & 0x0008) != 0) s += "[Ready For Transfer] ";
                    if ((value & 0x0010) != 0) s += "[Device clear] ";
                    if ((value & 0x0020) != 0) s += "[Not used - 5] ";
                    if ((value & 0x0040) != 0) s += "[Not used - 6] ";
                    if ((value & 0x0080) != 0) s += "[Not used - 7] ";
                    if ((value & 0x0100) != 0) s += "[Not used - 8] ";
                    if ((value & 0x0200) != 0) s += "[Not used - 9] ";
                    if ((value & 0x0400) != 0) s += "[Not used - 10] ";
                    if ((value & 0x0800) != 0) s += "[Not used - 11] ";
                    if ((value & 0x1000) != 0) s += "[Not used - 12] ";
                    if ((value & 0x2000) != 0) s += "[Not used - 13] ";
                    if ((value & 0x4000) != 0) s += "[Not used - 14] ";
                    if ((value & 0x8000) != 0) s += "[Not used - 15] ";
                    Log($"Write ControlWord = 0x{value:X2} => {s}");

                    // Bits 0, 2 and 3 are copied straight from the value, so a control word
                    // without bit 0 also turns interrupts off, and one without bit 3 drops ready.
                    interruptEnabled = (value & 0x0001) != 0;
                    readActive = (value & 0x0004) != 0;
                    readyForTransfer = (value & 0x0008) != 0;
                    
                    // Device clear runs after the bits are copied, so it overrides read active:
                    // writing 0x15 rewinds the tape and empties the buffer but reads nothing.
                    if ((value & 0x0010) != 0)
                    {
                        readActive = false;
                        characterBuffer = 0;
                        IODevice? d = GetIODevice(0);
                        if (d != null)
                            d.Seek(0, false);
                        else
                            Log("No paper file attached");
                    }

                    // This first update uses the flags exactly as written. When a read follows,
                    // ready is dropped and the later calls settle the final state.
                    SetInterruptStatus(interruptEnabled && readyForTransfer);

                    if (readActive)
                    {
                        // Ready is dropped before the read, so a missing file or end of file
                        // leaves it false with no interrupt pending. Example: 0x05 with a byte
                        // available stores the byte, sets ready and raises the interrupt.
                        readyForTransfer = false;
                        IODevice? d = GetIODevice(0);
                        if (d != null)
                        {
                            int rc = d.ReadByte();
                            if (rc >= 0)
                            {
                                characterBuffer = ((byte)(rc & 0xff));
                                readyForTransfer = true;
                                SetInterruptStatus(interruptEnabled && readyForTransfer);
                            }
                            else
                                Log($"Read from paper-file failed => EOF");
                        }
                        else
                        {
                            Log($"Read from paper-file failed => No paper file attached");
                            readyForTransfer = false;
                        }
                        // Read active is a one-shot request: it is cleared once the single byte
                        // has been attempted, whatever the outcome.
                        readActive = false;
                    }
                    // This last call makes the interrupt request match the end state, including
                    // the end-of-file and no-file paths where ready ended false.
                    SetInterruptStatus(interruptEnabled && readyForTransfer);
                    break;
            }
        }
        internal override ushort IDENT(ushort level)
        {
            // After an IDENT, interrupts stay off until a control word sets bit 0 again; ready and
            // the buffer are left as they are.
            interruptEnabled = false;
            return base.IDENT(level);
        }
    }
}
