namespace Emulated.HW.DEC.UniBus
{
    /// <summary>
    /// Callback that takes one int parameter and returns a bool.
    /// </summary>
    public delegate bool IODelayedDelegate( int param );
}
