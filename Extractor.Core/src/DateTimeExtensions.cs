/*
 * Converts between DateTime and a compact text form made of date digits, a '.', then hour, minute
 * and optional second digits with trailing zeros dropped. FromInternal reads fixed positions and
 * ToInternal writes them, so the two must keep the same layout for values to round-trip.
 */
using System;
using FluentDateTime;

namespace Extractor.Core
{
    public static class DateTimeExtensions
    {
        // Given the datetime representation from our data lake, parse out into a dotnet DateTime element
        public static DateTime FromInternal(string date)
        {
            // Null or empty input gives the earliest value ToInternal accepts rather than
            // throwing.
            if (!string.IsNullOrEmpty(date))
            {
                // Three digits plus 1700 give the first constructor argument, so a leading 324
                // gives 2024; the next two-digit slices fill the constructor's month and day
                // slots.
                int d = Convert.ToInt32(date.Substring(0, 3)) + 1700;
                int m = Convert.ToInt32(date.Substring(3, 2));
                int y = Convert.ToInt32(date.Substring(5, 2));

                // A zero in either two-digit slot becomes 1 so the DateTime constructor accepts
                // partial dates.
                if (m == 0) m = 1;
                if (y == 0) y = 1;

                // The input must contain a '.'. The time part keeps the dot, so the hour starts at
                // index 1, and PadRight(4) restores zeros that ToInternal trimmed: '.1' becomes
                // '.100', which is hour 10, minute 0.
                string time = date.Substring(date.IndexOf('.'));
                time = time.PadRight(4, '0');

                int h = Convert.ToInt32(time.Substring(1, 2));
                string min = time.Length > 5 ? time.Substring(3, 2) : time.Substring(3);
                int t = Convert.ToInt32(min);
                int s = time.Length > 5 ? Convert.ToInt32(time.Substring(5).PadRight(2, '0')) : 0;
                // A lone minute digit lost its trailing zero in ToInternal, so '.143' reads minute
                // 3 and is scaled to 30; only 1 to 5 can be a trimmed tens digit.
                if (min.Length == 1 && t < 6 && t != 0) t *= 10;
                 
                return new DateTime(d, m, y, h, t, s);
            }
            else
            {
                return new DateTime(1700, 1, 1);
            }
        }

        // Convert a DateTime into our data lake internal representation.
        public static string ToInternal(this DateTime date, bool second = false)
        {
            // Dates before 1700 would need a negative year offset, so they map to null.
            if (date < new DateTime(1700, 1, 1)) return null;

            var ms = date.Month.ToString();
            var ds = date.Day.ToString();

            string datePortion = (date.Year - 1700).ToString() + (ms.Length == 2 ? ms : "0" + ms) + (ds.Length == 2 ? ds : "0" + ds);
            string hPortion = date.Hour.ToString().PadLeft(2, '0');
            string mPortion = date.Minute.ToString().PadLeft(2, '0');
            string sPortion;
            if (second != false)
            {
                string s = date.Second.ToString().PadLeft(2, '0');
                sPortion = hPortion + mPortion + s;
            }
            else
            {
                sPortion = hPortion + mPortion;
            }

            // TrimEnd drops trailing zeros of the time digits, so 14:30 becomes '143' and midnight
            // leaves nothing after the dot; FromInternal's padding and minute scaling undo this.
            return datePortion + "." + sPortion.TrimEnd('0');
        }
    }
}
