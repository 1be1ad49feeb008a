namespace Emulated.HW.GeneralInstruments.Sound.AY_3_8910
{
    /// <summary>
    /// Chip variants 8910, 8912 and 8913, numbered 0 to 2.
    /// </summary>
    public enum ay38910ChipType
    {
        AY38910_TYPE_8910 = 0,
        AY38910_TYPE_8912,
        AY38910_TYPE_8913
    }
}
