/*
 * Evaluates an encounter-based proportion measure for one patient. PatientPopulation keeps the
 * inpatient encounters that end in the measurement period, carry the single-liveborn diagnosis and
 * pass a gestational-age or birth-weight test. It stores them in the LogicResult under one key and
 * counts them. DenominatorExclusion counts the stored encounters that match any exclusion rule and
 * removes them from that list in place. Numerator then counts the encounters still in the list
 * that have breast-milk and no dietary-intake administration, so the three methods must run in
 * that order to see each other's results.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using System.Collections.Generic;
using System.Linq;
using static Cqm.Measures.Utils.PatientEvaluatorExtension;
using static Cqm.Measures.Utils.TemporalOps;

namespace Cqm.Measures.EH
{
    public class CMS9v10Population1Evaluator : LogicEvaluator
    {
        private const string Diagnosis_Galactosemia = "2.16.840.1.113883.3.117.1.7.1.35";
        private const string Diagnosis_SingleLivebornNewbornHospital = "2.16.840.1.113883.3.117.1.7.1.26";
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        private const string ProcedurePerformed_ParenteralNutrition = "2.16.840.1.113883.3.117.1.7.1.38";
        private const string SubstanceAdministered_BreastMilk = "2.16.840.1.113883.3.117.1.7.1.30";
        private const string SubstanceAdministered_DietaryIntake = "2.16.840.1.113883.3.117.1.7.1.27";

        private const string MedicationAdministered_TotalParenteralNutrition = "2.16.840.1.113762.1.4.1110.54";
        private const string DischargeToAcuteCareFacility = "2.16.840.1.113883.3.117.1.7.1.87";

        private const string NeonatalIntensiveCareUnit_NICU = "2.16.840.1.113762.1.4.1029.205";

        private const string IntensiveCareUnit_ICU = "2.16.840.1.113762.1.4.1029.206";
        private const string DischargeStatus_Expired = "2.16.840.1.113883.3.117.1.7.1.309";
        private const string OtherHealthCareFacility = "2.16.840.1.113762.1.4.1029.67";
        private const string AssessmentPerformed_BirthWeight = "2.16.840.1.113762.1.4.1029.194";
        private const string AssessmentPerformed_GestationalAgeAtBirth = "76516-4";
        /// <summary>
        /// Key of the shared encounter list in result.Encounters; all three methods read or write
        /// the list under this exact string.
        /// </summary>
        private const string OccurrenceAofEncounterPerformedEncounterInpatient =
            "Occurrence A of Encounter, Performed: Encounter Inpatient";

        public CMS9v10Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Only encounters whose end falls inside the measurement period are considered; the
            // start may lie before it.
            var inpatientEncounters = patient.EncountersPerformed.Where(enc =>
                                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient) &&
                                enc.EndsDuring(period))
                            .ToList();

            var centerOfExcellanceEncounters = inpatientEncounters.Where(enc =>
                                enc.Diagnosis.Any(encd => encd.ActivityCode.ValueSets.Contains(Diagnosis_SingleLivebornNewbornHospital)))
                            .ToList();

            // First path: a gestational-age assessment during the stay with a non-ST, non-empty
            // value of at least 37 (e.g. 38 passes, 36.5 does not).
            var match37WeeksEncounters = centerOfExcellanceEncounters
                                .Where(enc => patient.AssessmentPerformed.Any(pe =>
                                    pe.ActivityCode.Code == AssessmentPerformed_GestationalAgeAtBirth &&
                                    pe.During(enc) &&
                                    pe.Result != null && !pe.Result.IsTypeST && !string.IsNullOrEmpty(pe.Result.Value) &&
                                    pe.Result.Value.ToDouble() >= 37.0))
                                .ToList();

            // Second path applies only when the stay has no usable gestational-age result at all,
            // and then needs a birth weight of at least 3000 during it. Example: no gestational
            // age and a weight of 3200 passes; a gestational age of 35 fails both paths, since its
            // presence blocks this one.
            var matchUnder37WeeksEncounters = centerOfExcellanceEncounters
                                .Where(enc => !patient.AssessmentPerformed.Any(pe =>
                                    pe.ActivityCode.Code == AssessmentPerformed_GestationalAgeAtBirth &&
                                    pe.During(enc) &&
                                    pe.Result != null && !pe.Result.IsTypeST && !string.IsNullOrEmpty(pe.Result.Value)) &&
                                    patient.AssessmentPerformed.Any(pe =>
                                        pe.ActivityCode.ValueSets.Contains(AssessmentPerformed_BirthWeight) &&
                                        pe.During(enc) &&
                                        pe.Result != null && !pe.Result.IsTypeST && !string.IsNullOrEmpty(pe.Result.Value) &&
                                        pe.Result.Value.ToDouble() >= 3000.0))
                                .ToList();

            // The two lists cannot overlap, because one needs a usable gestational-age result and
            // the other needs its absence, so the union is just their combination.
            var result2 = match37WeeksEncounters.Union(matchUnder37WeeksEncounters)
                                .Where(enc => enc.EndsDuring(period))
                                .ToList();

            // With no qualifying encounter no list is stored and the population count is left
            // unset.
            if (result2.Count > 0)
            {
                result.Encounters.Add(OccurrenceAofEncounterPerformedEncounterInpatient, result2);
                result.SetPatientPopulation((uint)result2.Count);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Reads the list stored by PatientPopulation for this patient.
            var originalEncounters = result.Encounters[OccurrenceAofEncounterPerformedEncounterInpatient];
            if (originalEncounters.Count > 0)
            {
                // An encounter is excluded if any one rule holds: an expired or transfer discharge
                // code, a NICU or ICU location participant within the stay, the 120 length-of-stay
                // check, parenteral nutrition procedure or medication starting during the stay, or
                // a galactosemia diagnosis on the encounter.
                var exclusionEncounters = originalEncounters
                            .Where(enc =>
                                (enc.DischargeCode != null &&
                                    (enc.DischargeCode.ValueSets.Contains(DischargeStatus_Expired) ||
                                     enc.DischargeCode.ValueSets.Contains(DischargeToAcuteCareFacility) ||
                                     enc.DischargeCode.ValueSets.Contains(OtherHealthCareFacility))) ||
                                enc.Participants.Any(par =>
                                    par.Type == "LOC" && par.ActivityCode != null &&
                                        (par.ActivityCode.ValueSets.Contains(NeonatalIntensiveCareUnit_NICU) ||
                                        par.ActivityCode.ValueSets.Contains(IntensiveCareUnit_ICU)) &&
                                    par.During(enc)) ||
                                enc.LengthOfStay(120, TemporalBound.High, true) ||
                                patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_ParenteralNutrition) && pp.StartsDuring(enc)) ||
                                patient.MedicationsAdministered.Any(ma => ma.ActivityCode.ValueSets.Contains(
                                            MedicationAdministered_TotalParenteralNutrition) && ma.StartsDuring(enc)) ||
                                enc.Diagnosis.Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_Galactosemia)))
                            .ToList();

                // The exclusion count is the number of matching encounters, not patients.
                if (exclusionEncounters.Count > 0)
                {
                    result.SetDenominatorExclusion((uint)exclusionEncounters.Count());
                    // The ToList above produced a separate list, so removing from the stored list
                    // here does not alter the sequence being iterated. The removal leaves
                    // Numerator with only non-excluded encounters.
                    foreach (var enc in exclusionEncounters)
                    {
                        result.Encounters[OccurrenceAofEncounterPerformedEncounterInpatient].Remove(enc);
                    }
                }
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Both the breast-milk and dietary-intake checks look in MedicationsAdministered and
            // require the administration to start during the stay. An encounter with both kinds of
            // administration does not count.
            var numeratorEncounters = result.Encounters[OccurrenceAofEncounterPerformedEncounterInpatient]
                            .Where(enc =>
                                    patient.MedicationsAdministered.Any(ma => ma.StartsDuring(enc) &&
                                        ma.ActivityCode.ValueSets.Contains(SubstanceAdministered_BreastMilk)) &&
                                    !patient.MedicationsAdministered.Any(ma =>
                                        ma.ActivityCode.ValueSets.Contains(SubstanceAdministered_DietaryIntake) && ma.StartsDuring(enc)))
                            .ToList();

            // With zero matches the numerator stays unset rather than being set to 0.
            if (numeratorEncounters.Count > 0)
            {
                result.SetNumerator((uint)numeratorEncounters.Count);
            }
        }
    }
}
