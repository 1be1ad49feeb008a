namespace Emulated.HW.MOS.CIAv3
{
    /// <summary>
    /// Chip revisions 0 to 2, with no CIA6526 alias as in the CIAv2 enum.
    /// </summary>
    public enum DeviceType
    {
        CIA6526R1,
        CIA6526R2,
        CIA8520,
    }
}
