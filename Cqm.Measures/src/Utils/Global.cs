/*
 * Turns one point in time into a date range whose low and high bounds are both that instant.
 */
using Cqm.Models.Qrda;
using System;

namespace Cqm.Measures.Utils
{
    public static class Global
    {
        public static DateRangeRef NormalizeInterval(DateTime pointInTime, DateRangeRef period)
        {
            return new DateRangeRef() { Low = pointInTime, High = pointInTime };
        }
    }
}
