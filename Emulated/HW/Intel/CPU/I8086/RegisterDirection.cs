namespace Emulated.HW.Intel.CPU.I8086
{
    /// <summary>
    /// Marks whether the register operand is the source or the destination.
    /// </summary>
    public enum RegisterDirection
    {
        Source,
        Destination,
    }
}
