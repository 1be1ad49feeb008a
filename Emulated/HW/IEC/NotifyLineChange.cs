namespace Emulated.HW.IEC
{
    /// <summary>
    /// Callback that receives the port, the line, the new value and the previous value of a change.
    /// </summary>
    public delegate void NotifyLineChange( IECPort port, IECBusLine line, IECPortValue value, IECPortValue lastValue );
}
