/*
 * Holds one 6809 table entry: opcode, mnemonic, addressing mode, base cycle count, byte length and
 * illegal marker, plus the delegate that performs the operation and returns extra cycles, which
 * the CPU adds to the base count.
 */
using Emulated.HW.Common.CPU;

namespace Emulated.HW.Motorola.CPU.MC6809
{

    public class Instruction : InstructionBase
    {
        public byte Length;
        public AdressingMode Adressingmode;
        public ReturnByteDelegateVoid ExecuteByteReturn;
        public bool IllegalOpcode = false;

        public Instruction(byte opcode, string opcodeName, ReturnByteDelegateVoid operationsLogic, AdressingMode mode, byte cycles, byte length, bool illegal = false)
        {
            OpCode = opcode;
            OpCodeName = opcodeName;
            ExecuteByteReturn = operationsLogic;
            Adressingmode = mode;
            Cycles = cycles;
            Length = length;
            IllegalOpcode = illegal;
        }
    }
}
