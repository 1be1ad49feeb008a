namespace Emulated.HW.Motorola.CPU.MC68K
{
    /// <summary>
    /// Operand sizes byte, word and long as 0 to 2, with MemoryShift at 3.
    /// </summary>
    public enum OperationSize : byte
    {
        Byte,

        Word,

        Long,

        MemoryShift,
    }
}
