namespace Emulated.HW.MOS.CIAv3
{
    /// <summary>
    /// Timer A is 0 and timer B is 1.
    /// </summary>
    public enum TimerType
    {
        TIMER_A,
        TIMER_B,
    }
}
