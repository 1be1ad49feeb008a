namespace Emulated.HW.IEC
{
    /// <summary>
    /// States for sending on the bus, numbered from 0, so WRITE_INIT is the default.
    /// </summary>
    public enum SendState
    {
        WRITE_INIT,
        WRITE_SET_CLOCK_TRUE,
        WRITE_BIT,
        WRITE_SET_CLOCK_FALSE,
        WRITE_RELEASE_DATA,
        WRITE_DELAY_AFTER_CLOCK_FALSE,
        WRITE_DELAY_STABELIZE,
        WAIT_FOR_ACCEPT,
        WAIT_FOR_ACCEPT2,
    }
}
