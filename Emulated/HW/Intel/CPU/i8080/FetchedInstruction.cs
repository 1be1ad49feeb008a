/*
 * Holds one decoded instruction: the base class supplies its start address, size and opcode, this
 * class adds the operand value, and Instruction gives the typed table entry, or null when it is
 * not an Instruction.
 */
using Emulated.HW.Common.CPU;

namespace Emulated.HW.Intel.CPU.i8080
{
    public class FetchedInstruction : FetchedInstructionBase
    {
        public int OpcodeArgument;

        public Instruction Instruction
        { 
            get
            {
                if (instruction is Instruction)
                {
                    return (Instruction)instruction;
                }
                return null;
            } 
        }

        public FetchedInstruction(uint address)
        {
            StartAddress = address;
        }

        public override void Clear()
        {
            base.Clear();
            OpcodeArgument = 0;
        }
    }
}
