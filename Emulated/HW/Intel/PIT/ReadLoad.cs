namespace Emulated.HW.Intel.PIT
{
    /// <summary>
    /// Access modes 0 to 3: latch, low byte, high byte, then low followed by high.
    /// </summary>
    internal enum ReadLoad
    {
        Latch,
        Lsb,
        Msb,
        LsbMsb,
    }
}
