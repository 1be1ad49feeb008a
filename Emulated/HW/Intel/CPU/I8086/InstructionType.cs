namespace Emulated.HW.Intel.CPU.I8086
{
    /// <summary>
    /// Instruction decoding categories numbered 0 to 7 in declaration order.
    /// </summary>
    public enum InstructionType
    {
        OneByteInstruction,
        HasMod,
        Other,
        Undecoded,
        Branch,
        CoProcessor,
        Immediate8,
        Immediate16,
    }
}
