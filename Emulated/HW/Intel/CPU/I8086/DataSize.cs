namespace Emulated.HW.Intel.CPU.I8086
{
    /// <summary>
    /// Operand width: 8 bits is 0 and 16 bits is 1.
    /// </summary>
    public enum DataSize
    {
        Bits8,
        Bits16,
    }
}
