/*
 * Describes one opcode table entry: its name, the delegate that executes it, how it is decoded,
 * and its two operand kinds. The constructor derives the W (width) and D (direction) bits from the
 * opcode. Operand fetch, write-back and register lookup use these bits to choose byte or word
 * registers and memory accesses.
 */
using Emulated.HW.Common.CPU;

namespace Emulated.HW.Intel.CPU.I8086
{
    public class Instruction : InstructionBase
    {
        public InstructionType Type;
        public OperatorType Opr1, Opr2;

        internal DataSize _W;
        internal RegisterDirection _D;

        public ModRM modRM;

        public DataSize DataSize { get { return _W; }}
        public RegisterDirection RegisterDirection { get { return _D; } }

        public Instruction(byte opcode, string opcodeName, VoidDelegate operationsLogic, InstructionType type = InstructionType.Other,
            OperatorType operator1 = OperatorType.NONE, OperatorType operator2 = OperatorType.NONE)
        {
            OpCode = opcode;
            OpCodeName = opcodeName;
            Execute = operationsLogic;

            Type = type;
            Opr1 = operator1;
            Opr2 = operator2;

            // where applicable, we initialize the W/D flags from the OpCode alone
            if ((opcode & 0xF0) == 0xB0)
            {
                // 1011wreg [B0..BF]

                _W = (opcode & 0x08) == 0 ? DataSize.Bits8 : DataSize.Bits16;
                _D = RegisterDirection.Destination;
            }
            else
            {
                // Otherwise bit 0 becomes the DataSize and bit 1 the RegisterDirection, so 0x02
                // has bit 0 clear and bit 1 set.
                _W = (DataSize)(OpCode & 0x01);
                _D = (RegisterDirection)((OpCode >> 1) & 0x01);
            }
            // 8C, 8E, 62 and C4 are word operations although bit 0 of the opcode is clear.
            if (operator1 == OperatorType.RM16 || operator2 == OperatorType.RM16 || operator1 == OperatorType.R16)
                _W = DataSize.Bits16;
        }
    }
}
