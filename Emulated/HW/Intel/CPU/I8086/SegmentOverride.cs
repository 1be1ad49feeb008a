namespace Emulated.HW.Intel.CPU.I8086
{
    /// <summary>
    /// Segment override prefix in effect, with NONE at zero.
    /// </summary>
    public enum SegmentOverride
    {
        NONE,
        CS,
        DS,
        ES,
        SS,
    }
}
