namespace Emulated.HW.Motorola.PIA.MC6821
{
    /// <summary>
    /// Edge direction: rising LOW_HIGH is 0 and falling HIGH_LOW is 1.
    /// </summary>
    public enum SignalEdge
    {
        LOW_HIGH,
        HIGH_LOW
    }
}
