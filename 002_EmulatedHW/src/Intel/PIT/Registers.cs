namespace Emulated.HW.Intel.PIT
{
    /// <summary>
    /// Numbered 0-3 as port offsets, with the control word last.
    /// </summary>
    internal enum Registers
    {
        Counter_0,
        Counter_1,
        Counter_2,
        ControlWord,
    }
}
