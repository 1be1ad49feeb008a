/*
 * Occupies a fixed four-word window at address zero with no interrupt level or ident code. Each
 * read of the data register returns the next character of a fixed command line, starting over
 * after its last character. The status register always reads 8. Control-word writes are stored,
 * and every access is logged at Info level rather than Trace.
 */
using System;
using Emulated.HW.Common.CPU;
using Emulated.HW.Memory;
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.NDBUS
{
    public class NDBusRackController : NDBusDeviceBase
    {
        internal enum Register
        {
            IOX0_ReadDataRegister = 0,
            IOX1_WriteDataBuffer = 1,
            IOX2_ReadStatusRegister = 2,
            IOX3_WriteControl = 3
        }

        int cnt = 0;
        int controlWord;
        string name = "LOAD-FILE (FLOPPY-USER):PAGING-B.BPUN\r\n";

        public NDBusRackController(byte thumbwheel, byte maxunits = 1) : base("RackController", maxunits)
        {
            switch (thumbwheel)
            {
                case 0:
                    NDBusAddressBase = 0;
                    NDBusAddressLength = 4;
                    InterruptLevel = 0;
                    IdentCode = 0;
                    break;
                default:
                    throw new Exception($"Unexpected thumbwheel code {thumbwheel} in {MemoryName}");
            }            
        }

        public override void Reset()
        {

        }

        public override UInt16 Read(int address)
        {
            Register reg = (Register)address;
            UInt16 data = 0;

            switch (reg)
            {
                case Register.IOX0_ReadDataRegister:
                    // cnt wraps to 0 before indexing, so after the final line feed the next read
                    // returns the first character again; Reset does not rewind it.
                    if (cnt >= name.Length) cnt = 0;
                    data = (UInt16)name[cnt++];
                    break;
                case Register.IOX2_ReadStatusRegister:
                    data = 8;
                    break;
            }

            Logger.Log($"{MemoryName}: Read from {reg} value {Numeric.Num2Str(data, 4)}", Logger.LogLevel.Info);
            return data;
        }

        public override void Write(int address, UInt16 value)
        {
            Register reg = (Register)address;

            if (reg == Register.IOX3_WriteControl)
            {
                // Only the control register value is kept; writes to other offsets are only
                // logged.
                controlWord = value;
            }
            Logger.Log($"{MemoryName}: Write to {reg} value {Numeric.Num2Str(value, 4)}", Logger.LogLevel.Info);
        }
    }
}
