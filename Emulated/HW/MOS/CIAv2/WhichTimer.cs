namespace Emulated.HW.MOS.CIAv2
{
    /// <summary>
    /// Timer A is 0, with TIMER_A as an alias, and timer B is 1.
    /// </summary>
    public enum WhichTimer
    {
        TimerA,
        TimerB,
        TIMER_A = TimerA,
    }
}
