namespace Emulated.HW.Intel.CPU.I8086
{
    /// <summary>
    /// String prefix state: none, REPNZ or REP.
    /// </summary>
    public enum RepeatMode
    {
        NONE,
        REPNZ,
        REP,
    }
}
