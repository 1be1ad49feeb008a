namespace EmulatedUtilities.Sinclair.Snapshot;

/// <summary>
/// Enum for flagging supported snapshot formats
/// </summary>
public enum SnapshotFormat
{
    /// <summary>
    /// Values follow declaration order, with UNKNOWN as the zero default.
    /// </summary>
    UNKNOWN,
    SNA,
    Z80,
    Z80v1,
    Z80v2,
    Z80v3
}
