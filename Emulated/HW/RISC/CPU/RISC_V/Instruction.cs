using Emulated.HW.Common.CPU;

namespace Emulated.HW.RISC.CPU.RISC_V
{
    /// <summary>
    /// One table entry. The key OpCode puts funct7, funct3 and the major opcode where the
    /// instruction word holds them (bits 31-25, 14-12 and 6-0), so each triple has its own key;
    /// lui is 0x37 and sub is 0x40000033.
    /// </summary>
    public class Instruction : InstructionBase
    {
        public InstructionType Type;

        public Instruction(InstructionSet set, string name, VoidDelegate exec, Rv32IOpcode opcode, InstructionType type, int funct3, int funct7)
        {
            OpCodeName = name;
            Execute = exec;
            Type = type;
            OpCode = Key(opcode, funct3, funct7);
        }

        internal static uint Key(Rv32IOpcode opcode, int funct3, int funct7)
        {
            return (uint)(funct7 << 25 | funct3 << 12 | (int)opcode << 2 | 0b11);
        }
    }
}
