namespace Emulated.HW.Intel.PIT
{
    /// <summary>
    /// Counter modes 0 to 5 as values 0 to 5, with Mode2x and Mode3x at 6 and 7, so the three mode
    /// bits cast directly to a member.
    /// </summary>
    internal enum Mode
    {
        Mode0,
        Mode1,
        Mode2,
        Mode3,
        Mode4,
        Mode5,
        Mode2x,
        Mode3x,
    }
}
