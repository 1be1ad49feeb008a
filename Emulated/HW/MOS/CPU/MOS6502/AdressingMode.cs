namespace Emulated.HW.MOS.CPU.MOS6502
{
    /// <summary>
    /// Addressing modes numbered 0 to 12 in declaration order, with Implicit first, so it is the
    /// default.
    /// </summary>
    public enum AdressingMode
    {
        Implicit,
        Immediate,
        Accumulator,
        ZeroPage,
        ZeroPageX,
        ZeroPageY,
        Relative,
        Absolute,
        AbsoluteX,
        AbsoluteY,
        Indirect,
        IndirectX,
        IndirectY
    }
}
