namespace Emulated.HW.IEC
{
    /// <summary>
    /// Log categories numbered 0 to 5, from INFORMATION and ERROR through the layer names.
    /// </summary>
    public enum IECDebugLog
    {
        INFORMATION,
        ERROR,
        PHYSICAL,
        TRANSPORT,
        SESSION,
        APPLICATION,
    }
}
