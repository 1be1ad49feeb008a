/*
 * Answers a fixed four-word address window at interrupt level 13 and collects characters written
 * to its data register into a line. Status reads always return 0x8, data reads return zero, and no
 * register changes interrupt state. Each carriage return hands the collected line to ParseCommand
 * and starts a new one. Line feeds are dropped, and every other written value is appended as a
 * character.
 */
using System;

using Emulated.HW.Common.CPU;
using Emulated.HW.Memory;
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.NDBUS
{
    public class NDBusMemoryParity : NDBusDeviceBase
    {
        internal enum Register
        {
            ReadDataRegister = 0,
            WriteDataRegister = 1,
            ReadStatusRegister = 2,
            WriteControlRegister = 3,
        }

        /// <summary>
        /// Holds the characters written since the last carriage return; Reset does nothing, so a
        /// partial line survives it.
        /// </summary>
        string cmd = string.Empty;

        public NDBusMemoryParity(byte thumbwheel, byte maxunits = 0) : base("Memory Parity N-12/N-42", maxunits)
        {
            switch (thumbwheel)
            {
                case 0:
                    NDBusAddressBase = 0x04;
                    NDBusAddressLength = 4;
                    InterruptLevel = 13;
                    IdentCode = 0x04;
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
                case Register.ReadDataRegister:
                    break;
                case Register.ReadStatusRegister:
                    data = 0x8;
                    break;
                default:
                    break;
            }
            return data;
        }

        public override void Write(int address, UInt16 value)
        {
            Register reg = (Register)address;
            switch (reg)
            {
                case Register.WriteDataRegister:
                    var ch = Convert.ToChar(value);
                    // Example: writing 'T', 'R', '\n', '\r' collects "TR" and passes it to
                    // ParseCommand at the carriage return, with the line feed discarded.
                    if (value == '\r')
                    {
                        ParseCommand(cmd);
                        cmd = string.Empty;
                    }
                    else if (value != '\n')
                    {
                        cmd += ch;
                    }
                    break;
                default:
                    break;
            }
        }

        private void ParseCommand(string cmd)
        {
            // Three fixed texts are matched, but no branch, including the default, changes any
            // state.
            switch (cmd)
            {
                case "*":
                    break;
                case "TRANSF!!":
                    break;
                case "ILLEGAL CHARACTER":
                    break;
                default:
                    break;
            }
        }
    }
}
