namespace Emulated.HW.IEC
{
    /// <summary>
    /// Holds one state, NONE, which is also the zero default.
    /// </summary>
    public enum EOIState
    {
        NONE,
    }
}
