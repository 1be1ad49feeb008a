namespace Emulated.HW.Intel.CPU.I8086
{
    /// <summary>
    /// Values 0 to 7 are byte registers and 8 to 15 are word registers, in encoding order, so value
    /// &amp; 7 gives the three-bit reg code.
    /// </summary>
    public enum RegisterField
    {
        AL,
        CL,
        DL,
        BL,
        AH,
        CH,
        DH,
        BH,
        AX,
        CX,
        DX,
        BX,
        SP,
        BP,
        SI,
        DI,
    }
}
