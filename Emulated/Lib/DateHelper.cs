/*
 * Converts a DateTime to and from a 32-bit word holding, from the high bits down, years since 1950
 * (6 bits), month (4), day (5), hour (5), minute (6) and second (6).
 */
using System;

namespace Emulated.Lib
{
    public static class DateHelper
    {
        public static DateTime FromNDDate(int ndtime)
        {
            try
            {
                int year = ((ndtime >> 26) & 0x3F) + 1950;
                int month = ((ndtime >> 22) & 0xF);
                int day = ((ndtime >> 17) & 0x1F);
                int hour = ((ndtime >> 12) & 0x1F);
                int min = ((ndtime >> 6) & 0x3F);
                int sec = ((ndtime >> 0) & 0x3F);
                // A zero word would give month 0 and day 0, which DateTime rejects, so it is read
                // as 1950-01-01 00:00:00.
                if (ndtime == 0)
                {
                    month = 1;
                    day = 1;
                    year = 1950;
                }
                return new DateTime(year, month, day, hour, min, sec, DateTimeKind.Local);
            }
            catch(Exception ex)
            {
                // Other impossible fields, such as day 0 or hour 25, give DateTime.MinValue
                // instead of an exception.
                return DateTime.MinValue;
            }



        }

        public static uint ToNDDate(this DateTime dt)
        {
            // Only years 1950 to 2013 fit the 6-bit field that FromNDDate reads back.
            int year =  (dt.Year - 1950);
            int month = dt.Month;
            int day = dt.Day;
            int hour = dt.Hour;
            int min = dt.Minute;
            int sec = dt.Second;

            return (uint)(
                (0 << 63) |
                (year << 26) |
                (month << 22) |
                (day << 17) |
                (hour << 12) |
                (min << 6) |
                (sec << 0)

                );
        }
    }
}
