namespace Emulated.HW.IEC
{
    /// <summary>
    /// Bus line indices 0 to 4, where LAST_LINE and BusLines both equal 5, the line count.
    /// </summary>
    public enum IECBusLine
    {
        ATN,
        CLOCK,
        DATA,
        RESET,
        SRQIN,
        LAST_LINE,
        BusLines = LAST_LINE
    }
}
