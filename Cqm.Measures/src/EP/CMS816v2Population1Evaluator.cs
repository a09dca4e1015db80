/*
 * Selects qualifying inpatient encounters for the patient population and counts how many of them
 * reach the numerator. PatientPopulation stores its chosen encounters in the result under a shared
 * key, and Numerator reads that list back, so PatientPopulation must run first. Both steps judge
 * labs and medications against the hospitalization-with-observation period of each encounter
 * rather than the encounter's own dates.
 */
using System;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    public class CMS816v2Population1Evaluator : LogicEvaluator
    {
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";

        private const string LaboratoryTestPerformed_GlucoseLabTestMassPerVolume = "2.16.840.1.113762.1.4.1248.34";

        private const string MedicationAdministered_HypoglycemicSevereHypoglycemia = "2.16.840.1.113762.1.4.1196.393";

        /// <summary>
        /// Dictionary key under which PatientPopulation saves the qualifying encounters and from
        /// which Numerator reads them.
        /// </summary>
        private const string EncounterWithHospitalizationPeriod = "Encounter With Hospitalization Period";

        public CMS816v2Population1Evaluator() : base()
        {
            Name = $"Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The age check compares birth with the start of the hospitalization period using an
            // 18-year bound. Each encounter is paired with its hospitalization period so that the
            // medication check can reuse it.
            var encountersWithHospitalizationPeriods = patient.EncountersPerformed
                .Where(enc => TemporalOps.EndsDuring(enc, period) &&
                              enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient) &&
                              TemporalOps.StartsBeforeStart(patient.Birth, patient.HospitalizationWithObservation(enc), TemporalUnit.Year, TemporalBound.Low, 18))
                .Select(encPerfInp => (encPerfInp, patient.HospitalizationWithObservation(encPerfInp)))
                .Where(enc => patient.MedicationsAdministered
                    .Any(pa => pa.ActivityCode.ValueSets.Contains(MedicationAdministered_HypoglycemicSevereHypoglycemia) &&
                               TemporalOps.StartsDuring(pa, enc.Item2)))
                .Select(enc => enc.Item1);

            // The query is lazy, so Count and ToList each run it again. If no encounter qualifies,
            // the population is left unset.
            if (encountersWithHospitalizationPeriods.Count() > 0)
            {
                result.Encounters.Add(EncounterWithHospitalizationPeriod, encountersWithHospitalizationPeriods.ToList());
                result.SetPatientPopulation((uint)encountersWithHospitalizationPeriods.Count());
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var encountersWithBelow40LabTestResults = result.Encounters[EncounterWithHospitalizationPeriod].Where(enc =>
            {
                // Takes the first matching lab in list order. It must be a numeric glucose result
                // under 40, with a hypoglycemic medication starting at the same time as the lab or
                // within the 24-hour bound before it.
                var firstLab = patient.LaboratoryTestPerformed.FirstOrDefault(ltp =>
                    TemporalOps.During(ltp, patient.HospitalizationWithObservation(enc)) &&
                    ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume) &&
                    ltp.Result != null &&
                    ltp.Result.IsTypeST == false &&
                    PatientEvaluatorExtension.ToDouble(ltp.Result.Value) < 40.0 &&
                    patient.MedicationsAdministered.Any(ma => (TemporalOps.StartsConcurrent(ma, ltp) || TemporalOps.StartsBeforeStart(ma, ltp, TemporalUnit.Hour, TemporalBound.High, 24)) && ma.ActivityCode.ValueSets.Contains(MedicationAdministered_HypoglycemicSevereHypoglycemia)));

                // The encounter counts only if no other numeric glucose lab above 80 in the same
                // hospitalization starts within 5 minutes after the first lab ends. For example,
                // 35 at 10:00 followed by 85 at 10:03 excludes it. Comparing SourceId keeps the
                // first lab from matching itself.
                return firstLab != null &&
                    !patient.LaboratoryTestPerformed.Any(ltp =>
                        ltp.SourceId != firstLab.SourceId &&
                        TemporalOps.StartsAfterEnd(ltp, firstLab, TemporalUnit.Minute, TemporalBound.High, 5) &&
                        TemporalOps.During(ltp, patient.HospitalizationWithObservation(enc)) &&
                        ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume) &&
                        ltp.Result != null &&
                        ltp.Result.IsTypeST == false &&
                        PatientEvaluatorExtension.ToDouble(ltp.Result.Value) > 80.0);
            });

            // The numerator is set only when at least one encounter qualifies.
            if (encountersWithBelow40LabTestResults.Any())
            {
                result.SetNumerator((uint)encountersWithBelow40LabTestResults.Count());
            }
        }
    }
}
