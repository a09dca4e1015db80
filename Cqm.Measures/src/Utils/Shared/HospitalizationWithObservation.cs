using System.Linq;

using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.Utils
{
    public static class HospitalizationWithObservationExtensions
    {
        private const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
        private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";

        /// <summary>
        /// The stay widened back to the observation stay that ended an hour or less before it, and
        /// then to the emergency visit that ended an hour or less before that (the last of each);
        /// it ends when the stay ends.
        /// </summary>
        public static EventRef HospitalizationWithObservation(this PatientRoot patient, EncounterRef encounter)
        {
            EncounterRef observation = LastEndingJustBefore(patient, EncounterPerformed_ObservationServices, new DateRangeRef(encounter.EffectiveTime.Low));
            DateRangeRef start = new DateRangeRef(observation?.EffectiveTime.Low ?? encounter.EffectiveTime.Low);
            EncounterRef emergency = LastEndingJustBefore(patient, EncounterPerformed_EmergencyDepartmentVisit, start);
            return new EventRef { EffectiveTime = new DateRangeRef(emergency?.EffectiveTime.Low ?? start.Low, encounter.EffectiveTime.High) };
        }

        /// <summary>
        /// The encounter of the value set that ends latest among those ending an hour or less on or
        /// before the start given; null for none.
        /// </summary>
        private static EncounterRef LastEndingJustBefore(PatientRoot patient, string valueSet, DateRangeRef start)
            => patient.EncountersPerformed
                .Where(e => e.HasActivity(valueSet) && e.EffectiveTime.High.HasValue && e.EndsBeforeStart(start, TemporalUnit.Hour, TemporalBound.High, 1, true))
                .MostRecent(e => e.EffectiveTime.High.Value);
    }
}
