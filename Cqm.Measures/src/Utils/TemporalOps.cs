using System;

using Cqm.Models.Qrda;

namespace Cqm.Measures.Utils
{
    /// <summary>
    /// The unit of an offset. Day and longer units compare calendar dates, shorter ones the instants.
    /// </summary>
    public enum TemporalUnit
    {
        Year,
        Month,
        Day,
        Hour,
        Minute
    }

    /// <summary>
    /// Which bound the offset is: Low makes it the least distance ("N or more before/after"), High
    /// the greatest ("N or less before/after", "within N").
    /// </summary>
    public enum TemporalBound
    {
        Low,
        High
    }

    /// <summary>
    /// Timing relations between events, after the QDM ones. An event lasts from EffectiveTime.Low to
    /// EffectiveTime.High; a missing High is an open end that has not come yet. Every relation takes
    /// an optional offset: unit, bound and amount, and allowAbutting, which lets the distance equal
    /// the amount.
    /// </summary>
    public static class TemporalOps
    {
        public static bool StartsBeforeStart(this EventRef a, EventRef b, TemporalUnit unit = TemporalUnit.Minute, TemporalBound bound = TemporalBound.Low, int amount = 0, bool allowAbutting = false)
            => Before(a.EffectiveTime.Low, b.EffectiveTime.Low, unit, bound, amount, allowAbutting);

        public static bool StartsBeforeStart(this EventRef a, DateRangeRef b, TemporalUnit unit = TemporalUnit.Minute, TemporalBound bound = TemporalBound.Low, int amount = 0, bool allowAbutting = false)
            => Before(a.EffectiveTime.Low, b.Low, unit, bound, amount, allowAbutting);

        public static bool StartsBeforeEnd(this EventRef a, EventRef b, TemporalUnit unit = TemporalUnit.Minute, TemporalBound bound = TemporalBound.Low, int amount = 0, bool allowAbutting = false)
            => Before(a.EffectiveTime.Low, End(b.EffectiveTime), unit, bound, amount, allowAbutting);

        public static bool StartsBeforeEnd(this EventRef a, DateRangeRef b, TemporalUnit unit = TemporalUnit.Minute, TemporalBound bound = TemporalBound.Low, int amount = 0, bool allowAbutting = false)
            => Before(a.EffectiveTime.Low, End(b), unit, bound, amount, allowAbutting);

        public static bool EndsBeforeStart(this EventRef a, EventRef b, TemporalUnit unit = TemporalUnit.Minute, TemporalBound bound = TemporalBound.Low, int amount = 0, bool allowAbutting = false)
            => Before(End(a.EffectiveTime), b.EffectiveTime.Low, unit, bound, amount, allowAbutting);

        public static bool EndsBeforeStart(this EventRef a, DateRangeRef b, TemporalUnit unit = TemporalUnit.Minute, TemporalBound bound = TemporalBound.Low, int amount = 0, bool allowAbutting = false)
            => Before(End(a.EffectiveTime), b.Low, unit, bound, amount, allowAbutting);

        public static bool EndsBeforeEnd(this EventRef a, EventRef b, TemporalUnit unit = TemporalUnit.Minute, TemporalBound bound = TemporalBound.Low, int amount = 0, bool allowAbutting = false)
            => Before(End(a.EffectiveTime), End(b.EffectiveTime), unit, bound, amount, allowAbutting);

        public static bool EndsBeforeEnd(this EventRef a, DateRangeRef b, TemporalUnit unit = TemporalUnit.Minute, TemporalBound bound = TemporalBound.Low, int amount = 0, bool allowAbutting = false)
            => Before(End(a.EffectiveTime), End(b), unit, bound, amount, allowAbutting);

        public static bool StartsAfterStart(this EventRef a, EventRef b, TemporalUnit unit = TemporalUnit.Minute, TemporalBound bound = TemporalBound.Low, int amount = 0, bool allowAbutting = false)
            => After(a.EffectiveTime.Low, b.EffectiveTime.Low, unit, bound, amount, allowAbutting);

        public static bool StartsAfterStart(this EventRef a, DateRangeRef b, TemporalUnit unit = TemporalUnit.Minute, TemporalBound bound = TemporalBound.Low, int amount = 0, bool allowAbutting = false)
            => After(a.EffectiveTime.Low, b.Low, unit, bound, amount, allowAbutting);

        public static bool StartsAfterEnd(this EventRef a, EventRef b, TemporalUnit unit = TemporalUnit.Minute, TemporalBound bound = TemporalBound.Low, int amount = 0, bool allowAbutting = false)
            => After(a.EffectiveTime.Low, End(b.EffectiveTime), unit, bound, amount, allowAbutting);

        public static bool StartsAfterEnd(this EventRef a, DateRangeRef b, TemporalUnit unit = TemporalUnit.Minute, TemporalBound bound = TemporalBound.Low, int amount = 0, bool allowAbutting = false)
            => After(a.EffectiveTime.Low, End(b), unit, bound, amount, allowAbutting);

        public static bool StartsConcurrent(this EventRef a, EventRef b)
            => a.EffectiveTime.Low == b.EffectiveTime.Low;

        public static bool StartsSameDay(this EventRef a, EventRef b)
            => a.EffectiveTime.Low.Date == b.EffectiveTime.Low.Date;

        /// <summary>
        /// a lies wholly within b, ends included.
        /// </summary>
        public static bool During(this EventRef a, EventRef b) => During(a.EffectiveTime, b.EffectiveTime);

        public static bool During(this EventRef a, DateRangeRef b) => During(a.EffectiveTime, b);

        /// <summary>
        /// A missing instant is during nothing.
        /// </summary>
        public static bool During(this DateTime? a, DateRangeRef b)
            => a.HasValue && b.Low <= a.Value && a.Value <= End(b);

        public static bool StartsDuring(this EventRef a, EventRef b) => StartsDuring(a, b.EffectiveTime);

        public static bool StartsDuring(this EventRef a, DateRangeRef b)
            => b.Low <= a.EffectiveTime.Low && a.EffectiveTime.Low <= End(b);

        /// <summary>
        /// An open end is in no range.
        /// </summary>
        public static bool EndsDuring(this EventRef a, EventRef b) => EndsDuring(a, b.EffectiveTime);

        public static bool EndsDuring(this EventRef a, DateRangeRef b)
            => a.EffectiveTime.High.HasValue && b.Low <= a.EffectiveTime.High.Value && a.EffectiveTime.High.Value <= End(b);

        /// <summary>
        /// The two share at least one instant, ends included.
        /// </summary>
        public static bool Overlaps(this EventRef a, EventRef b) => Overlaps(a, b.EffectiveTime);

        public static bool Overlaps(this EventRef a, DateRangeRef b)
            => a.EffectiveTime.Low <= End(b) && End(a.EffectiveTime) >= b.Low;

        /// <summary>
        /// The whole days of the event: from midnight of its start day to the last instant of its
        /// end day.
        /// </summary>
        public static DateRangeRef DayOf(this EventRef e)
            => new DateRangeRef(e.EffectiveTime.Low.Date, (e.EffectiveTime.High ?? e.EffectiveTime.Low).EndOfDay());

        public static bool StartsDuringDayOf(this EventRef a, EventRef b) => StartsDuring(a, b.DayOf());

        public static bool DuringDayOf(this EventRef a, EventRef b) => During(a, b.DayOf());

        public static bool OverlapsDayOf(this EventRef a, EventRef b) => Overlaps(a, b.DayOf());

        /// <summary>
        /// The last millisecond of the instant's day.
        /// </summary>
        public static DateTime EndOfDay(this DateTime d) => d.Date.AddDays(1).AddMilliseconds(-1);

        /// <summary>
        /// Age in whole days, date to date, at the start of the event: Low keeps the events before
        /// the given age (birth + days), High those after it; inclusive takes that day in.
        /// </summary>
        public static bool CalendarAgeInDaysAt(EventRef birth, EventRef e, TemporalBound bound, int days, bool inclusive = false)
        {
            int age = (e.EffectiveTime.Low.Date - birth.EffectiveTime.Low.Date).Days;
            if (bound == TemporalBound.Low)
            {
                return inclusive ? age <= days : age < days;
            }
            return inclusive ? age >= days : age > days;
        }

        private static bool During(DateRangeRef a, DateRangeRef b)
            => b.Low <= a.Low && End(a) <= End(b);

        private static DateTime End(DateRangeRef r) => r.High ?? DateTime.MaxValue;

        /// <summary>
        /// point lies before reference by the offset: Low, at least amount units before; High, at
        /// most amount units before and not after the reference.
        /// </summary>
        private static bool Before(DateTime point, DateTime reference, TemporalUnit unit, TemporalBound bound, int amount, bool allowAbutting)
        {
            DateTime p = Truncate(point, unit);
            DateTime r = Truncate(reference, unit);
            DateTime edge = Shift(r, unit, -amount);
            if (bound == TemporalBound.Low)
            {
                return allowAbutting ? p <= edge : p < edge;
            }
            return (allowAbutting ? p >= edge : p > edge) && p <= r;
        }

        /// <summary>
        /// point lies after reference by the offset: Low, at least amount units after; High, at
        /// most amount units after and not before the reference. Nothing lies after an open end.
        /// </summary>
        private static bool After(DateTime point, DateTime reference, TemporalUnit unit, TemporalBound bound, int amount, bool allowAbutting)
        {
            if (reference == DateTime.MaxValue)
            {
                return false;
            }
            DateTime p = Truncate(point, unit);
            DateTime r = Truncate(reference, unit);
            DateTime edge = Shift(r, unit, amount);
            if (bound == TemporalBound.Low)
            {
                return allowAbutting ? p >= edge : p > edge;
            }
            return (allowAbutting ? p <= edge : p < edge) && p >= r;
        }

        private static DateTime Truncate(DateTime d, TemporalUnit unit)
            => unit <= TemporalUnit.Day ? d.Date : d;

        private static DateTime Shift(DateTime d, TemporalUnit unit, int amount)
        {
            switch (unit)
            {
                case TemporalUnit.Year: return d.AddYears(amount);
                case TemporalUnit.Month: return d.AddMonths(amount);
                case TemporalUnit.Day: return d.AddDays(amount);
                case TemporalUnit.Hour: return d.AddHours(amount);
                default: return d.AddMinutes(amount);
            }
        }
    }
}
