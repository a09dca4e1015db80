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
        private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
        private const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
        private const string EncounterPerformed_EDVisitandOBTriage = "2.16.840.1.113762.1.4.1029.369";
        private const string EncounterPerformed_OutpatientSurgeryService = "2.16.840.1.113762.1.4.1110.38";

        /// <summary>
        /// The stay widened back to the observation stay that ended an hour or less before it, and
        /// then to the ED visit or OB triage that ended an hour or less before that (PCMaternal).
        /// </summary>
        public static DateRangeRef HospitalizationWithEDOBTriageObservation(this PatientRoot patient, EncounterRef encounter)
            => Widened(patient, encounter, EncounterPerformed_ObservationServices, EncounterPerformed_EDVisitandOBTriage).EffectiveTime;

        /// <summary>
        /// The hospitalization with observation widened further back to the outpatient surgery
        /// that ended an hour or less before it.
        /// </summary>
        public static EventRef HospitalizationWithObservationAndOutpatientSurgeryService(this PatientRoot patient, EncounterRef encounter)
            => Widened(patient, encounter, EncounterPerformed_ObservationServices, EncounterPerformed_EmergencyDepartmentVisit, EncounterPerformed_OutpatientSurgeryService);

        /// <summary>
        /// From the start of the last encounter of each value set in turn that ended an hour or less
        /// on or before the start so far, to the end of the stay.
        /// </summary>
        private static EventRef Widened(PatientRoot patient, EncounterRef encounter, params string[] valueSets)
        {
            DateTime start = encounter.EffectiveTime.Low;
            foreach (string valueSet in valueSets)
            {
                DateRangeRef at = new DateRangeRef(start);
                EncounterRef before = patient.EncountersPerformed
                    .Where(e => e.HasActivity(valueSet) && e.EffectiveTime.High.HasValue && e.EndsBeforeStart(at, TemporalUnit.Hour, TemporalBound.High, 1, true))
                    .MostRecent(e => e.EffectiveTime.High.Value);
                start = before?.EffectiveTime.Low ?? start;
            }
            return new EventRef { EffectiveTime = new DateRangeRef(start, encounter.EffectiveTime.High) };
        }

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

        /// <summary>
        /// a starts at the start of the range.
        /// </summary>
        public static bool StartsConcurrent(this EventRef a, DateRangeRef b) => a.EffectiveTime.Low == b.Low;

        /// <summary>
        /// The encounter's locations (participants typed "LOC") in one of the value sets.
        /// </summary>
        public static List<ParticipantRef> GetLocations(this EncounterRef encounter, params string[] valueSets)
            => (encounter.Participants ?? new List<ParticipantRef>()).Where(p => p.Type == "LOC" && p.HasActivity(valueSets)).ToList();

        /// <summary>
        /// The event with its end moved to the last instant of its end day; an open end stays open.
        /// </summary>
        public static EventRef EndOfDay(this EventRef e)
            => new EventRef { EffectiveTime = new DateRangeRef(e.EffectiveTime.Low, e.EffectiveTime.High?.EndOfDay()) };
    }
}
