namespace Emulated.HW.Intel.PIT
{
    /// <summary>
    /// The counter counts in binary (0) or binary-coded decimal (1).
    /// </summary>
    internal enum BCDMode
    {
        BinaryCounter,
        BinaryCodedDecimalCounter,
    }
}
