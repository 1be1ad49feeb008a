namespace Emulated.HW.Intel.PIT
{
    /// <summary>
    /// Port offsets 0 to 3: three counters and then the control word.
    /// </summary>
    internal enum Registers
    {
        Counter0,
        Counter1,
        Counter2,
        ControlWord,
    }
}
