namespace Emulated.HW.Common.Memory
{
    /// <summary>
    /// A register's size as RegisterDetail.registerSize holds it: bool 1, byte 2, ushort 4, uint 8.
    /// </summary>
    public enum MemorySize : byte
    {
        UNDEF = 0,
        BOOLEAN = 1,
        BYTE = 2,
        WORD = 4,
        DWORD = 8,
    }
}
