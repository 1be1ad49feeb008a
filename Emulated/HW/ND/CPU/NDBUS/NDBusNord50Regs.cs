/*
 * Maps a sixteen-word register window for one of two units chosen by thumbwheel, with interrupt
 * level 0 and ident code 0. Reads always return zero, writes are only traced, and Reset keeps no
 * state.
 */
using Emulated.Lib;
using Emulated.HW.Memory;
using Emulated.HW.Common.CPU;
using System;

namespace Emulated.HW.ND.CPU.NDBUS
{
    public class NDBusNord50Regs : NDBusDeviceBase
    {
        /// <summary>
        /// Only offsets 0 to 3 are named; the other twelve offsets of the window appear in the
        /// trace as plain numbers.
        /// </summary>
        internal enum Register
        {
            ReadDataRegister = 0,
            WriteDataBuffer = 1,
            ReadStatusRegister = 2,
            WriteControlRegister = 3,
        }

        public NDBusNord50Regs(byte thumbwheel, byte maxunits = 1) : base("NORD-50/n Regs", maxunits)
        {
            // Unlike the other constructors here, a thumbwheel value other than 0 or 1 throws
            // nothing and assigns neither the address window nor the name.
            switch (thumbwheel)
            {
                case 0:
                    NDBusAddressBase = Numeric.ParseIntValue("060");
                    NDBusAddressLength = 16;
                    SetMemoryName("NORD-50/1 Regs");
                    break;
                case 1:
                    NDBusAddressBase = Numeric.ParseIntValue("01060");
                    NDBusAddressLength = 16;
                    SetMemoryName("NORD-50/2 Regs");
                    break;
            }
            InterruptLevel = 0; 
            IdentCode = (UInt16)Numeric.ParseIntValue("0");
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
