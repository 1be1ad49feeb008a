namespace Emulated.HW.GeneralInstruments.Sound.AY_3_8910_MAME
{
    /// <summary>
    /// Chip variants numbered from 0 in declaration order, so TYPE_AY8910 is the zero default.
    /// </summary>
    public enum AYChipType
    {
        TYPE_AY8910 = 0,
        TYPE_AY8912,
        TYPE_AY8913,
        TYPE_AY8914,
        TYPE_AY8930,
        TYPE_YM2149,
        TYPE_YM3439,
        TYPE_YMZ284,
        TYPE_SUNSOFT_5B_SOUND,
    };
}
