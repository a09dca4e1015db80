using System;
using System.Collections.Generic;
using System.Linq;

using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.Utils
{
    /// <summary>
    /// Timing and stay helpers of the hospital (EH) measures.
    /// </summary>
    public static class HospitalExtensions
    {
        /// <summary>
        /// a starts at the instant b ends ("starts concurrent with end of"); nothing starts at an
        /// open end.
        /// </summary>
        public static bool ConcurrentWithEnd(this EventRef a, EventRef b)
            => b.EffectiveTime.High.HasValue && a.EffectiveTime.Low == b.EffectiveTime.High.Value;

        /// <summary>
        /// The instant lies within the event, ends included; a missing instant is during nothing.
        /// </summary>
        public static bool During(this DateTime? a, EventRef b) => a.During(b.EffectiveTime);

        /// <summary>
        /// a ends after the start of b by the offset, as StartsAfterStart measures starts; an open
        /// end is after nothing.
        /// </summary>
        public static bool EndsAfterStart(this EventRef a, EventRef b, TemporalUnit unit = TemporalUnit.Minute, TemporalBound bound = TemporalBound.Low, int amount = 0, bool allowAbutting = false)
            => a.EffectiveTime.High.HasValue
               && new EventRef { EffectiveTime = new DateRangeRef(a.EffectiveTime.High.Value) }.StartsAfterStart(b, unit, bound, amount, allowAbutting);

        /// <summary>
        /// Whole hours from low to high.
        /// </summary>
        public static int HourDuration(DateTime low, DateTime high) => (int)(high - low).TotalHours;

        /// <summary>
        /// The stay's length in days, start date to end date; null while it has no end.
        /// </summary>
        public static int? LengthInDays(this EventRef stay)
            => stay.EffectiveTime.High.HasValue ? (stay.EffectiveTime.High.Value.Date - stay.EffectiveTime.Low.Date).Days : null;

        /// <summary>
        /// a starts within the whole days of the range.
        /// </summary>
        public static bool StartsDuringDayOf(this EventRef a, DateRangeRef b) => a.StartsDuring(WholeDays(b));

        /// <summary>
        /// a lies within the whole days of the range.
        /// </summary>
        public static bool DuringDayOf(this EventRef a, DateRangeRef b) => a.During(WholeDays(b));

        /// <summary>
        /// The instant lies within the whole days of the range or event.
        /// </summary>
        public static bool DuringDayOf(DateTime a, DateRangeRef b) => ((DateTime?)a).During(WholeDays(b));

        public static bool DuringDayOf(DateTime a, EventRef b) => DuringDayOf(a, b.EffectiveTime);

        /// <summary>
        /// From midnight of the day the hospitalization (with observation) starts to the end of the
        /// day after the encounter's admission (VTE/ICU library).
        /// </summary>
        public static EventRef VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(this PatientRoot patient, EncounterRef encounter)
            => new EventRef
            {
                EffectiveTime = new DateRangeRef(patient.HospitalizationWithObservation(encounter).EffectiveTime.Low.Date, encounter.EffectiveTime.Low.AddDays(1).EndOfDay())
            };

        private static DateRangeRef WholeDays(DateRangeRef r) => new DateRangeRef(r.Low.Date, (r.High ?? r.Low).EndOfDay());
    }
}
