/*
 * Occupies a fixed four-word address window at interrupt level 12 whatever thumbwheel value is
 * passed, so every instance maps to the same ports. Reads always return zero, writes are only
 * traced, and Reset keeps no state.
 */
using System;

using Emulated.Lib;
using Emulated.HW.Common.CPU;
using Emulated.HW.Memory;

namespace Emulated.HW.ND.CPU.NDBUS
{
    public class NDBusNord50 : NDBusDeviceBase
    {
        internal enum Register
        {
            IOX0_ReadDataRegister = 0,
            IOX1_WriteDataBuffer = 1,
            IOX2_ReadStatusRegister = 2,
            IOX3_WriteControl = 3
        }

        /// <summary>
        /// The thumbwheel argument is never read; only maxunits reaches the base class.
        /// </summary>
        public NDBusNord50(byte thumbwheel, byte maxunits = 1) : base("NORD-50/1", maxunits)
        {
            NDBusAddressBase = Numeric.ParseIntValue("030");
            NDBusAddressLength = 4;
            InterruptLevel = 12;
            IdentCode = (UInt16)Numeric.ParseIntValue("016");
        }

        public override void Reset()
        {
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
    }
}
