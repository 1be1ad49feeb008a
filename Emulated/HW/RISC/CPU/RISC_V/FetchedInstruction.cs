using Emulated.HW.Common.CPU;

namespace Emulated.HW.RISC.CPU.RISC_V
{
    /// <summary>
    /// The 32-bit word at StartAddress with its fields decoded: the register numbers and the
    /// sign-extended immediate of its format.
    /// </summary>
    public class FetchedInstruction : FetchedInstructionBase
    {
        public uint Word;
        public int Rd, Rs1, Rs2;
        public int Imm;

        public Instruction Instruction
        {
            get
            {
                return instruction as Instruction;
            }
        }

        public FetchedInstruction(uint address)
        {
            StartAddress = address;
            InstructionSize = 4;
        }
    }
}
