namespace Emulated.HW.Intel.PIT
{
    /// <summary>
    /// Counter select values 0 to 2, with Counter2 aliasing 2 and Illegal at 3.
    /// </summary>
    internal enum SelectCounter
    {
        SelectCounter0,
        SelectCounter1,
        SelectCounter2,
        Counter2 = SelectCounter2,
        Illegal,
    }
}
