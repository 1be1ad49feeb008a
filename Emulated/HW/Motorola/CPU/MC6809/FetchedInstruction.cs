/*
 * Carries one decoded 6809 instruction with its start address; the Instruction property narrows
 * the base's stored instruction to the 6809 type, yielding null when it is unset or of another
 * type.
 */
using Emulated.HW.Common.CPU;

namespace Emulated.HW.Motorola.CPU.MC6809
{
    public class FetchedInstruction : FetchedInstructionBase
    {
        public FetchedInstruction(uint address)
        {
            StartAddress = address;
        }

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
    }
}
