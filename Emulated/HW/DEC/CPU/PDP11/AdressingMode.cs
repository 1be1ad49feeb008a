namespace Emulated.HW.DEC.CPU.PDP11
{
    /// <summary>
    /// Values 0-7 are the three-bit mode field alone; the PC forms add register 7 in the low bits,
    /// e.g. Immediate 0x27 is mode 2 with register 7.
    /// </summary>
    public enum AdressingMode
    {
        // single register adressing: reg = R0-R7, (SP)=R6, (PC)=R7
        Register = 0, // reg
        RegisterDeferred = 1, // (reg)
        Autoincrement = 2, // (reg)+
        AutoincrementDeferred = 3, // @(reg)+
        Autodecrement = 4, // -(reg)
        AutodecrementDeferred = 5, // @-(reg)
        Index = 6, // [x] (reg)
        IndexDeferred = 7, // @[x] (reg)

        // PC-adressing, reg = #0, only valid for reg = R7 (PC)
        Immediate = 0x27, // # -> #
        Absolute = 0x37, // @# -> @(#)
        Relative = 0x67, // -> (reg)
        RelativeDeferred = 0x77, // @ -> @(reg)
    }
}
