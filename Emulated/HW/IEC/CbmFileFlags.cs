namespace Emulated.HW.IEC
{
    /// <summary>
    /// Flag bits 5, 6 and 7, above the 0 to 15 range that CbmFileTypes uses.
    /// </summary>
    public enum CbmFileFlags
    {
        FLAG_HIDDEN = 0x20,
        FLAG_RO = 0x40,
        FLAG_SPLAT = 0x80
    }
}
