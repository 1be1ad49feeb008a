namespace Emulated.HW.IEC
{
    /// <summary>
    /// Device roles: IDLE is 0, LISTENER is 1 and TALKER is 2.
    /// </summary>
    public enum IECDeviceRole
    {
        IDLE = 0x00,
        LISTENER = 0x01,
        TALKER = 0x02
    }
}
