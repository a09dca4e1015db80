using System;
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
        /// The hospitalization of an inpatient encounter: from the start of the last observation
        /// service that ends 1 hour or less before the encounter starts, and then of the last
        /// emergency department visit that ends 1 hour or less before that, to the encounter's end.
        /// </summary>
        public static EventRef HospitalizationWithObservation(this PatientRoot patient, EncounterRef enc)
        {
            DateTime start = StartOfLastBefore(patient, EncounterPerformed_ObservationServices, enc.EffectiveTime.Low);
            start = StartOfLastBefore(patient, EncounterPerformed_EmergencyDepartmentVisit, start);
            return new EventRef { EffectiveTime = new DateRangeRef(start, enc.EffectiveTime.High) };
        }

        /// <summary>
        /// The start of the last encounter of the value set ending 1 hour or less before start;
        /// start itself when there is none.
        /// </summary>
        private static DateTime StartOfLastBefore(PatientRoot patient, string valueSet, DateTime start)
        {
            EncounterRef last = patient.EncountersPerformed
                .Where(e => e.HasActivity(valueSet) && e.EndsBeforeStart(new DateRangeRef(start), TemporalUnit.Hour, TemporalBound.High, 1, true))
                .MostRecent(e => e.EffectiveTime.High.Value);
            return last?.EffectiveTime.Low ?? start;
        }
    }
}
