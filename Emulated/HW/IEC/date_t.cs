namespace Emulated.HW.IEC
{
    /// <summary>
    /// Six bytes that hold a date and a time, from year down to second.
    /// </summary>
    internal struct date_t
    {
        private byte year;
        private byte month;
        private byte day;
        private byte hour;
        private byte minute;
        private byte second;
    };
}
