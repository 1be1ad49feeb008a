namespace Emulated.HW.IEC
{
    /// <summary>
    /// File open modes 0 to 3: read, write, append and modify.
    /// </summary>
    public enum IECOpenModes
    {
        OPEN_READ = 0,
        OPEN_WRITE = 1,
        OPEN_APPEND = 2,
        OPEN_MODIFY = 3,
    }
}
