namespace Emulated.HW.IEC
{
    /// <summary>
    /// Seven parameter keys numbered 0 to 6, from DIR_TRACK to DIR_INTERLEAVE.
    /// </summary>
    internal enum param_t
    {
        DIR_TRACK,
        DIR_START_SECTOR,
        LAST_TRACK,
        LABEL_OFFSET,
        ID_OFFSET,
        FILE_INTERLEAVE,
        DIR_INTERLEAVE
    }
}
