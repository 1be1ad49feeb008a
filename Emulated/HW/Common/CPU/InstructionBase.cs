/*
 * Describes one opcode of an instruction set: its name, numeric code, cycle count and the delegate
 * that performs it.
 */
using Emulated.Lib;
using System;

namespace Emulated.HW.Common.CPU
{
    /// <summary>
    ///     /// Class HW.CPU.Instruction
    /// </summary>
    public class InstructionBase
    {
        public string OpCodeName { get; set;} = string.Empty;
        public UInt32 OpCode { get; set;} = 0;
        public byte Cycles;

        public VoidDelegate Execute;

    }
}
