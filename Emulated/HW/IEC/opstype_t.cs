namespace Emulated.HW.IEC
{
    /// <summary>
    /// Six kinds numbered 0 to 5, with OPSTYPE_UNDEFINED as zero and the default.
    /// </summary>
    internal enum opstype_t
    {
        OPSTYPE_UNDEFINED,

        OPSTYPE_FAT,
        OPSTYPE_FAT_X00,
        OPSTYPE_M2I,
        OPSTYPE_DXX,
        OPSTYPE_EEFS
    }
}
