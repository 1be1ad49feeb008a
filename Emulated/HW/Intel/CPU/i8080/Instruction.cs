using Emulated.HW.Common.CPU;

namespace Emulated.HW.Intel.CPU.i8080
{
    /// <summary>
    /// Describes one opcode: its handler, the 8080 and 8085 cycle counts (the counts when a
    /// conditional branch is not taken) and the bytes that follow the opcode.
    /// </summary>
    public class Instruction : InstructionBase
    {
        public byte Cycles8085;
        public OpcodeDataType OpcodeData;

        public Instruction(byte opcode, string opcodeName, VoidDelegate operationsLogic, byte cycles, byte cycles8085,
            OpcodeDataType opcodeData = OpcodeDataType.None)
        {
            OpCode = opcode;
            OpCodeName = opcodeName;
            Execute = operationsLogic;
            Cycles = cycles;
            Cycles8085 = cycles8085;
            OpcodeData = opcodeData;
        }
    }
}
