namespace Emulated.HW.Intel.CPU.I8086
{
    /// <summary>
    /// Values 0 to 3 match the two-bit mod field: no displacement, 8-bit displacement, 16-bit
    /// displacement, and register.
    /// </summary>
    public enum ModMode
    {
        MemoryMode0,
        MemoryMode8,
        MemodyMode16,
        RegisterOnly,
    }
}
