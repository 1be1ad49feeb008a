/*
 * Models a magnetic-tape controller on the ND bus as a register window only. The thumbwheel picks
 * one of two base addresses; both have an eight-word range, interrupt level 11 and the same ident
 * code. Reads always return zero and writes are only traced, so no data is ever moved. Its two
 * flags are cleared on Reset, and interrupts are disabled again whenever the bus identifies the
 * device.
 */
using System;

using Emulated.HW.Common.CPU;
using Emulated.HW.Common.IO;
using Emulated.HW.Memory;
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.NDBUS
{
    public class NDBusMagTape : NDBusDeviceBase
    {
        /// <summary>
        /// Only offsets 0 to 3 have names; offsets 4 to 7 of the eight-word range cast to unnamed
        /// enum values, which the trace log prints as plain numbers.
        /// </summary>
        internal enum Register
        {
            ReadDataRegiser = 0,
            WriteDataBuffer = 1,
            ReadStatusRegister = 2,
            WriteControlWord = 3,
        }

        bool interruptEnabled = false;
        bool readyForTransfer = false;

        public NDBusMagTape(byte thumbwheel, byte maxunits = 1) : base("MagTape", maxunits)
        {
            switch (thumbwheel)
            {
                case 0:
                    NDBusAddressBase = Numeric.ParseIntValue("0520");
                    NDBusAddressLength = 8;
                    InterruptLevel = 11;
                    IdentCode = (UInt16)Numeric.ParseIntValue("010");
                    break;
                case 1:
                    NDBusAddressBase = Numeric.ParseIntValue("0530");
                    NDBusAddressLength = 8;
                    InterruptLevel = 11;
                    IdentCode = (UInt16)Numeric.ParseIntValue("010");
                    break;
                default:
                    throw new Exception($"Unexpected thumbwheel code {thumbwheel} in {MemoryName}");
            }

            // The unit number in the name is thumbwheel plus one, so thumbwheel 0 becomes unit 1;
            // the exception above runs before this line and so still shows the base-class name.
            SetMemoryName("MagTape " + Numeric.Num2Str(thumbwheel + 1, 4, true));
        }

        public override void Reset()
        {
            interruptEnabled = false;
            readyForTransfer = false;
        }

        public override UInt16 Read(int address)
        {
            Register reg = (Register)address;
            UInt16 data = 0;

            Logger.Log($"{MemoryName}: Read from {reg} value {Numeric.Num2Str(data, 4)}", Logger.LogLevel.Trace);
            return 0;
        }

        public override void Write(int address, UInt16 value)
        {
            Register reg = (Register)address;
            Logger.Log($"{MemoryName}: Write to {reg} value {Numeric.Num2Str(value, 4)}", Logger.LogLevel.Trace);
        }

        internal override ushort IDENT(ushort level)
        {
            interruptEnabled = false;
            return base.IDENT(level);
        }
    }
}
