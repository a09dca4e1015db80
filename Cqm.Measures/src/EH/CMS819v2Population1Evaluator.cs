/*
 * Finds a patient's qualifying inpatient encounters for one measure population and then counts
 * which of them reach the numerator. PatientPopulation keeps each inpatient encounter that ends in
 * the measurement period, passes an 18-year birth-date check, and has an opioid administration
 * starting within its hospitalization period. It stores those encounters in the result under a
 * grouping key. Numerator reads that stored list back, so it relies on PatientPopulation having
 * run first on the same result.
 */
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EH
{
    public class CMS819v2Population1Evaluator : LogicEvaluator
    {
        // value-set ids:
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        private const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
        private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
        private const string MedicationAdministered_OpioidAntagonist = "2.16.840.1.113762.1.4.1248.119";
        private const string MedicationAdministered_OpioidsAll = "2.16.840.1.113762.1.4.1196.226";
        /// <summary>
        /// Unlike the value-set ids above, this is compared directly against a location's
        /// ActivityCode.Code.
        /// </summary>
        private const string Code_OperatingRoomSuite = "1096-7";
        private const string RoutesOfAdministration_OpioidAntagonists = "2.16.840.1.113762.1.4.1248.187";

        // grouping keys for this logic evaluator:
        private const string EncounterWithHospitalizationPeriod = "Encounter With Hospitalization Period";

        public CMS819v2Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void PatientPopulation(
            MeasureSubject subject,
            MeasureScoring calculation,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result)
        {
            // An encounter is kept only if some opioid administration starts within its
            // hospitalization period and the encounter's location is either absent or not the
            // operating room suite.
            var encounters = (
                from enc in patient.EncountersPerformed.ToList()
                where enc.EndsDuring(period)
                where enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient)
                where patient.Birth.StartsBeforeEnd(enc, TemporalUnit.Year, TemporalBound.Low, 18)
                where (
                    from pa in patient.MedicationsAdministered
                    where pa.ActivityCode.ValueSets.Contains(MedicationAdministered_OpioidsAll)
                    where pa.StartsDuring(patient.HospitalizationWithObservation(enc))
                    where enc.Location is null 
                        || Code_OperatingRoomSuite != enc.Location.ActivityCode.Code
                    select pa
                ).Any()
                select enc
            );

            // The population is set only when at least one encounter qualifies, so a patient with
            // no matches leaves the result untouched.
            if (encounters.Count() > 0)
            {
                // Stored under the grouping key so that Numerator filters exactly this set of
                // encounters.
                result.Encounters.Add(EncounterWithHospitalizationPeriod, encounters.ToList());
                result.SetPatientPopulation((uint)encounters.Count());
            }

            return;
        }

        public override void Numerator(
            MeasureSubject subject,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result)
        {
            // An encounter counts when a routed opioid antagonist starts within its
            // hospitalization period and an opioid from that same period ends no more than 12
            // hours before the antagonist starts, with abutting times allowed.
            var encounters = (
                from enc in result.Encounters[EncounterWithHospitalizationPeriod]
                where (
                    from ma in patient.MedicationsAdministered
                    where ma.ActivityCode.ValueSets.Contains(MedicationAdministered_OpioidAntagonist)
                    where ma.StartsDuring(patient.HospitalizationWithObservation(enc))
                    where ma.RouteCode != null 
                        && ma.RouteCode.ValueSets.Contains(RoutesOfAdministration_OpioidAntagonists)
                    where (
                        from pa in patient.MedicationsAdministered
                        where pa.ActivityCode.ValueSets.Contains(MedicationAdministered_OpioidsAll)
                        where pa.StartsDuring(patient.HospitalizationWithObservation(enc))
                        where pa.EndsBeforeStart(ma, TemporalUnit.Hour, TemporalBound.High, 12, allowAbutting: true)
                        select pa
                    ).Any()
                    select ma
                ).Any()
                select enc
            );

            if (encounters.Any())
            {
                // The numerator can never exceed the population, because every encounter here is
                // taken from the stored population list.
                result.SetNumerator((uint)encounters.Count());
            }

            return;
        }
    }
}
