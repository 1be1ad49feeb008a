namespace Emulated.HW.MOS.CIA
{
    /// <summary>
    /// Time-of-day fields 0 to 3, from tenths of a second up to hours.
    /// </summary>
    public enum TimeOfDayRegister
    {
        Tenths,
        Seconds,
        Minutes,
        Hours,
    }
}
