/*
 * Holds a date span with a required Low and an optional High, where a null High leaves the end
 * open. Value equality compares both ends, and GetHashCode combines the same two values, so
 * instances behave consistently as dictionary keys.
 */
using System;

namespace Cqm.Models.Qrda
{
    public class DateRangeRef
    {
        public DateRangeRef()
        {
        }

        public DateRangeRef(DateTime low, DateTime? high = null)
        {
            Low = low;
            High = high;
        }

        public DateTime? High { get; set; }

        public DateTime Low { get; set; }

        /// <summary>
        /// High is start plus days, so days = 7 gives exactly seven 24-hour days ending at the same
        /// time of day; a negative count puts High before Low.
        /// </summary>
        public static DateRangeRef DayRange(DateTime start, int days)
        {
            var range = new DateRangeRef
            {
                Low = start,
                High = start.AddDays(days)
            };

            return range;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != GetType())
                return false;
            return Equals((DateRangeRef) obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Low, High);
        }

        public override string ToString()
        {
            return $"Low:{Low} - High:{High}";
        }

        protected bool Equals(DateRangeRef other)
        {
            // DateTime equality compares ticks and ignores Kind, and two null High values count as
            // equal.
            return Low.Equals(other.Low) && High == other.High;
        }
    }
}
