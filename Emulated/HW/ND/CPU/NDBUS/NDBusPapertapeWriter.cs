/*
 * Emulates a paper-tape punch that writes bytes to the file attached to unit 0. The program loads
 * the data buffer and then writes a control word. If the active bit is set, the low byte of the
 * buffer is written out at once, and ready reflects whether the write succeeded. Delayed
 * interrupts are requested through the base class when the enable bit turns on and after each
 * write while enabled.
 */
using System;

using Emulated.HW.Common.CPU;
using Emulated.HW.Common.IO;
using Emulated.HW.Memory;
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.NDBUS
{
    public class NDBusPapertapeWriter : NDBusDeviceBase
    {
        internal enum Register
        {
            ReadDataRegiser = 0,
            WriteDataBuffer = 1,
            ReadStatusRegister = 2,
            WriteControlWord = 3,
        }

        bool interruptEnabled = false;
        bool active = false;
        bool testMode = false;
        bool readyForTransfer = false;
        /// <summary>
        /// Keeps the full 16-bit value written; only its low byte is output or read back.
        /// </summary>
        int characterBuffer = 0;
        long position = 0;

        public NDBusPapertapeWriter(byte thumbwheel, byte maxunits = 1) : base("Papertape Writer", maxunits)
        {
            switch (thumbwheel)
            {
                case 0:
                    NDBusAddressBase = Numeric.ParseIntValue("0410");
                    NDBusAddressLength = 4;
                    InterruptLevel = 10;
                    IdentCode = (UInt16)Numeric.ParseIntValue("02");
                    break;
                case 1:
                    NDBusAddressBase = Numeric.ParseIntValue("0414");
                    NDBusAddressLength = 4;
                    InterruptLevel = 10;
                    IdentCode = (UInt16)Numeric.ParseIntValue("022");
                    break;
                default:
                    throw new Exception($"Unexpected thumbwheel code {thumbwheel} in {MemoryName}");
            }

            SetMemoryName("Papertape Writer " + Numeric.Num2Str(thumbwheel + 1, 4, true));
        }

        /// <summary>
        /// testMode and the character buffer survive Reset.
        /// </summary>
        public override void Reset()
        {
            interruptEnabled = false;
            active = false;
            readyForTransfer = false;
        }

        public override ushort Read(int address)
        {
            Register reg = (Register)address;
            UInt16 data = 0;

            switch (reg)
            {
                case Register.ReadDataRegiser:
                    // The data register echoes the buffer only in test mode; otherwise it reads
                    // zero.
                    if (testMode)
                        data = ((byte)characterBuffer);
                    break;
                case Register.ReadStatusRegister:
                    if (interruptEnabled)
                        data |= 1;

                    if (active)
                        data |= 4;

                    if (readyForTransfer)
                        data |= 8;
                    break;
            }

            Logger.Log($"{MemoryName}: Read from {reg} value {Numeric.Num2Str(data, 4)}", Logger.LogLevel.Trace);
            return data;
        }

        public override void Write(int address, UInt16 value)
        {
            Register reg = (Register)address;
            Logger.Log($"{MemoryName}: Write to {reg} value {Numeric.Num2Str(value, 4)}", Logger.LogLevel.Trace);
            switch (reg)
            {
                case Register.WriteDataBuffer:
                    characterBuffer = value;
                    break;

                case Register.WriteControlWord:
                    // The old enable is kept so that only an off-to-on change schedules an
                    // interrupt, not every control word with bit 0 set.
                    bool i = interruptEnabled;
                    interruptEnabled = (value & 0x0001) != 0;
                    if (interruptEnabled && !i)
                    {
                        GenerateDelayedInterrupt();
                    }

                    active = (value & 0x0004) != 0 ? true : false;
                    testMode = (value & 0x0008) != 0 ? true : false;

                    // Device clear rewinds the file if one is attached and empties the buffer.
                    // Because it also clears active, a word with both bits set, such as 0x14,
                    // outputs nothing.
                    if ((value & 0x0010) != 0)
                    {
                        IODevice? d = GetIODevice(0);
                        if (d != null)
                            d.Seek(0, false);
                        active = false;
                        characterBuffer = 0;
                    }
                    // Ready is set on every control word, even with no file attached; it drops
                    // only when a write reports failure.
                    readyForTransfer = true;
                    SetInterruptStatus(interruptEnabled && readyForTransfer);

                    if (active)
                    {
                        Log($"PapertapeW: {characterBuffer:X2}");
                        IODevice? d = GetIODevice(0);
                        if (d != null)
                        {
                            // Ready takes the result of WriteByte, so a failed write leaves it
                            // false. Example: with interrupts off, writing 0x41 to the data buffer
                            // and then 0x05 to the control word outputs 0x41 and schedules two
                            // delayed interrupts, one for enabling and one after the write.
                            readyForTransfer = d.WriteByte((byte)characterBuffer);
                            if (interruptEnabled)
                            {
                                GenerateDelayedInterrupt();
                            }
                        }
                    }
                    break;
            }
        }
        internal override ushort IDENT(ushort level)
        {
            // After an IDENT, interrupts stay off until a control word sets bit 0 again, which
            // also schedules a new delayed interrupt.
            interruptEnabled = false;
            return base.IDENT(level);
        }
    }
}
