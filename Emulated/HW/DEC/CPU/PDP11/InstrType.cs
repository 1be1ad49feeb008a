/*
 * Classifies instructions by operand layout, numbered 0 to 13 with no gaps.
 */
namespace Emulated.HW.DEC.CPU.PDP11
{
    public enum InstrType
    {
        SingleOperand = 0,
        DoubleOperand = 1,
        DoubleOperandMultiRegs = 2,
        RegisterOnly = 3,
        JumpSubroutine = 4,
        NoOperands = 5,
        ConditionCode = 6,
        Branching = 7,
        Trap = 8,

        /// <summary>
        /// SOB branches get their own category, 9, apart from Branching at 7.
        /// </summary>
        BranchingSOB = 9,

        // List of F11/F4 Floating Point Processor Instructions
        FloatingPointNoOperand = 10,
        FloatingPointOneOperand = 11,
        FloatingPointRegisterOperand = 12,

        /// <summary>
        /// MemorySpaces is the last value, 13.
        /// </summary>
        MemorySpaces = 13
    }
}
