namespace Emulated.HW.ND.CPU.ND100
{
    /// <summary>
    /// I don't know if this is correct as I don't know if it's possible in ND100 to
    /// set both ND100 and PONI bit, but if so it's the behavior implemented (set either
    /// ND100 or PONI bit may reach all the way back to position 0 -> all bits cleared).
    /// There are also some confusion why PONI bit is called PONI whne it means "point of no initialize"...
    /// </summary>
    public enum BOPStatusRegister
    {
        SSPTM,

        /// <summary>
        /// Force trap instructions
        /// </summary>
        SSTG,
        SSK,

        /// <summary>
        /// BKPT on WCS transitions
        /// </summary>
        SSZ,

        /// <summary>
        /// Enable trace. Could it be trace?
        /// </summary>
        SSQ,

        /// <summary>
        /// Set by "system monitor(??)".
        /// </summary>
        SSO,
        SSC,

        /// <summary>
        /// Lock in ND-100 mode (forget ND-500)
        /// </summary>
        SSM,


        /// <summary>
        /// Explicit 12 leaves values 8 to 11 unnamed; SEXI, PONI and IONI follow as 13, 14 and 15,
        /// so the enum spans a 16-bit status word.
        /// </summary>
        ND100 = 12,

        /// <summary>
        /// Send all interrupt codes.
        /// </summary>
        SEXI,
        PONI,
        IONI
    }

    /// <summary>
    /// Sixteen members, 0 to 15, in order; the numbers in the NotUsed names do not match their
    /// values, e.g. NotUsed14 is 12.
    /// </summary>
    public enum AccumulatorTransferFromARegister
    {
        PANC,
        STS,
        LMP,
        PCR,
        NotUSed4,
        IIE,
        PID,
        PIE,
        CCL,
        LCIL,
        UCIL,
        CILP,
        NotUsed14,
        ECCR,
        NotUsed16,
        CS,
    }

    /// <summary>
    /// Also sixteen positional members 0 to 15; NotUsed16 has value 14.
    /// </summary>
    public enum AccumulatorTransferToARegister
    {
        PANS,
        STS,
        OPR,
        PGS,
        PVL,
        IIC,
        PID,
        PIE,
        CSR,
        ACTL,
        ALD,
        PES,
        PGC,
        PEA,
        NotUsed16,
        CS,
    }

    // Not sure if these enums exist in real life

    public enum ShiftType
    {
        Arithmetic,

        ROT,
        ZIN,
        LIN
    }

    public enum InstrType
    {
        MemoryReferenceInstruction,
        ConditionalJump,
        ByteInstruction,
        ExtendedByteInstruction,
        ExtendedByteInstruction6,
        PhysicalMemoryReferenceInstruction,
        FloatingPointConversion,
        ShiftInstruction,
        RegisterOperationInstruction,
        RegisterOperationInstructionBinary,
        RegisterOperationInstructionExt,
        SkipInstruction,
        ArgumentInstruction,
        BitOperationInstruction,
        SystemControlInstruction,
        SystemControlInstruction16,
        RegisterBlockInstruction,
        InterlevelRegisterInstruction,
        AccumulatorTransferInstruction,
        IOInstruction,
        IOInstruction16,
        DecimalInstructions,
        SintranIIIControlInstructionDisplacement,
        SintranIIIControlInstructionMemory,
    }


    /// <summary>
    /// The first eight members map in order to values 0 to 7, so a 3-bit mode field casts directly;
    /// Undefined is 8 and lies outside that range.
    /// </summary>
    public enum AdressingMode
    {
        RelativeAdressing, // Z
        BrelativeAddressing, // ZB
        IndirectPrelativeAddressing, // ZP
        IndirectBrelativeAddressing, // ZPB
        XrelativeAddressing, // ZX
        BrelativeIndexedAddressing, // ZBX
        IndirectPrelativeIndexedAddressing, // ZPX
        IndirectBrelativeIndexedAddressing, // ZPBX,
        Undefined,
    }

    /// <summary>
    /// Positional values 0 to 7 fit a 3-bit register field, with 0 as STS (noSource);
    /// Invalid is 8 and lies outside that range.
    /// </summary>
    public enum ROPRegister
    {
        STS,
        D,
        P,
        B,
        L,
        A,
        T,
        X,
        Invalid,
        noSource = STS,
    }

    /// <summary>
    /// Eight conditions, values 0 to 7, so the order must match a 3-bit condition field.
    /// </summary>
    public enum SkipCondition
    {
        EQL,
        GEQ,
        GRE,
        MGRE,
        UEQ,
        LSS,
        LST,
        MLST,
    }
}
