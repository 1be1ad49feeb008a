namespace Emulated.HW.IEC
{
    /// <summary>
    /// Two modes, 0 and 1, with IECBusSlow and IECBusFast as aliases for them.
    /// </summary>
    public enum IECBusTransportMode
    {
        SelectMode = 0,
        DataMode = 1,
        IECBusSlow = SelectMode, IECBusFast = DataMode
    }
}
