using System.Linq;

using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.Utils
{
    public static class HospitalizationWithObservationExtensions
    {
        private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
        private const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";

        /// <summary>
        /// The stay with the care just before it (Global "HospitalizationWithObservation"): it starts
        /// at the last observation stay ending 1 hour or less before the encounter, or else at the
        /// encounter, moved back to the last emergency visit ending 1 hour or less before that start;
        /// it ends with the encounter.
        /// </summary>
        public static EventRef HospitalizationWithObservation(this PatientRoot patient, EncounterRef encounter)
        {
            EncounterRef observation = patient.EncountersPerformed
                .Where(enc => enc.HasActivity(EncounterPerformed_ObservationServices)
                              && enc.EndsBeforeStart(encounter, TemporalUnit.Hour, TemporalBound.High, 1, true))
                .MostRecent(enc => enc.EffectiveTime.High.Value);
            DateRangeRef visitStart = new DateRangeRef((observation ?? encounter).EffectiveTime.Low);
            EncounterRef emergency = patient.EncountersPerformed
                .Where(enc => enc.HasActivity(EncounterPerformed_EmergencyDepartmentVisit)
                              && enc.EndsBeforeStart(visitStart, TemporalUnit.Hour, TemporalBound.High, 1, true))
                .MostRecent(enc => enc.EffectiveTime.High.Value);
            return new EventRef
            {
                EffectiveTime = new DateRangeRef((emergency?.EffectiveTime.Low) ?? visitStart.Low, encounter.EffectiveTime.High)
            };
        }
    }
}
