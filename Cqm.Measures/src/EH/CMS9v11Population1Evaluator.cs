/*
 * Scores one population of an episode-based measure for a single patient, one encounter at a time.
 * PatientPopulation picks the qualifying inpatient encounters and stores them in result.Encounters
 * under a fixed key. DenominatorExclusion reads that list, counts the encounters that meet any
 * exclusion rule and removes them. Numerator then counts the encounters that are left and meet its
 * rule. The later two methods rely on the list stored by PatientPopulation, so they must run after
 * it and in this order.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EH;
public class CMS9v11Population1Evaluator : LogicEvaluator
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
    /// <summary>
    /// Gestational age is matched on ActivityCode.Code against this single code, while the other
    /// constants are matched against ActivityCode.ValueSets.
    /// </summary>
    private const string AssessmentPerformed_GestationalAgeAtBirth = "76516-4";
    /// <summary>
    /// Key into result.Encounters under which the population's encounters are stored, then pruned
    /// by exclusions and read for the numerator.
    /// </summary>
    private const string OccurrenceAofEncounterPerformedEncounterInpatient = "Occurrence A of Encounter, Performed: Encounter Inpatient";

    public CMS9v11Population1Evaluator()
    {
        Name = "Population1";
    }

    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Collect encounters that Ends During the measurement period and have an inpatient encounter code.
        var encounterInpatients = patient.EncountersPerformed
            .Where(enc => enc.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.666.5.307")
                          && TemporalOps.EndsDuring(enc, period)) // Ends During Measurement Period
            .ToList();

        // Get all encounters with diagnosis for single livebirth with complications
        var encounterDiagnosisSingleLivebornNewborn = encounterInpatients
            .Where(enc => enc.Diagnosis.Any(encd => encd.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.26")))
            .ToList();

        // Get all encounters with gestational age 37 or more
        var encounterGestationalAgeGeq37orUnknownOrMissing = encounterDiagnosisSingleLivebornNewborn
            .Where(enc => patient.AssessmentPerformed
                .Any(pe => pe.ActivityCode.Code == "76516-4"
                        && TemporalOps.During(pe, enc) // Result During Encounter
                        && pe.Result != null
                        && !pe.Result.IsTypeST // Result Type Not ST
                        && !string.IsNullOrEmpty(pe.Result.Value)
                        && pe.Result.Value.ToDouble() >= 37))
            .ToList();

        // Get all encounters with missing gestational age and a birth weight of 3000 or more
        var encounterGestationalAgeUnknownOrMissing = encounterDiagnosisSingleLivebornNewborn
            .Where(enc => !patient.AssessmentPerformed
                .Any(pe => pe.ActivityCode.Code == "76516-4"
                    && TemporalOps.During(pe, enc)
                    && pe.Result != null
                    && !pe.Result.IsTypeST
                    && !string.IsNullOrEmpty(pe.Result.Value)))
            .Where(enc => patient.AssessmentPerformed
                .Any(pe => pe.ActivityCode.ValueSets.Contains("2.16.840.1.113762.1.4.1029.194") // BirthWeight
                && TemporalOps.During(pe, enc) // Any Result During Encounter
                && pe.Result != null
                && !pe.Result.IsTypeST // Result Type Not ST
                && !string.IsNullOrEmpty(pe.Result.Value)
                && pe.Result.Value.ToDouble() >= 3000.0))
            .ToList();

        // Combine all encounters based on gestational age
        var encountersFinal = encounterGestationalAgeGeq37orUnknownOrMissing
            .Union(encounterGestationalAgeUnknownOrMissing)
            .Where(enc => TemporalOps.EndsDuring(enc, period)) // Ends During Measurement Period
            .ToList();

        // With no qualifying encounter, no key is stored and no population count is set.
        if (encountersFinal.Count > 0)
        {
            result.Encounters.Add(OccurrenceAofEncounterPerformedEncounterInpatient, encountersFinal);
            result.SetPatientPopulation((uint)encountersFinal.Count);
        }
    }

    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // The list is read from the same entry that the removal loop below edits. That way
        // Numerator only sees encounters that were not excluded.
        var encounterPIsToEvaluate = result.Encounters[OccurrenceAofEncounterPerformedEncounterInpatient];
            if (encounterPIsToEvaluate.Count > 0)
            {
                // An encounter is excluded if any one rule holds. These are a discharge code in
                // the expired or facility-transfer value sets, or an ICU or NICU location
                // participant during the encounter. A LengthOfStay check with threshold 120 also
                // excludes it. So does parenteral nutrition, as a procedure or as an administered
                // medication, starting during the encounter, or a galactosemia diagnosis on the
                // encounter itself. The null checks keep encounters without a discharge code, and
                // participants without an activity code, from being tested.
                var encounterExclusions = encounterPIsToEvaluate
                    .Where(enc =>
                        (enc.DischargeCode != null
                        && (enc.DischargeCode.ValueSets.Contains(DischargeStatus_Expired)
                             || enc.DischargeCode.ValueSets.Contains(DischargeToAcuteCareFacility)
                             || enc.DischargeCode.ValueSets.Contains(OtherHealthCareFacility)))
                        || enc.Participants.Any(par =>
                            par.Type == "LOC" && par.ActivityCode != null
                            && (par.ActivityCode.ValueSets.Contains(NeonatalIntensiveCareUnit_NICU)
                                || par.ActivityCode.ValueSets.Contains(IntensiveCareUnit_ICU))
                            && TemporalOps.During(par, enc)) // During: Encounter
                        || LengthOfStayExtensions.LengthOfStay(enc, 120, TemporalBound.High, true)
                        || patient.ProceduresPerformed.Any(pp =>
                            // Parenteral Nutrition
                            pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_ParenteralNutrition)
                            && TemporalOps.StartsDuring(pp, enc))
                        || patient.MedicationsAdministered
                            .Any(ma => ma.ActivityCode.ValueSets.Contains(MedicationAdministered_TotalParenteralNutrition) // 2.16.840.1.113762.1.4.1110.54
                            && TemporalOps.StartsDuring(ma, enc))
                        || enc.Diagnosis.Any(pa =>
                            // Galactosemia
                            pa.ActivityCode.ValueSets.Contains(Diagnosis_Galactosemia)))
                    .ToList();

                if (encounterExclusions.Count > 0)
                {
                    // The exclusion count equals the number of encounters removed below.
                    result.SetDenominatorExclusion((uint)encounterExclusions.Count());
                    foreach (var enc in encounterExclusions)
                        result.Encounters[OccurrenceAofEncounterPerformedEncounterInpatient].Remove(enc);
                }
            }
    }

    public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        var encounterPIsToEvaluate = result.Encounters[OccurrenceAofEncounterPerformedEncounterInpatient];
            // An encounter counts when some administration in the BreastMilk value set starts
            // during it and none in the DietaryIntake value set does. For example, breast milk
            // plus a dietary-intake administration in the same stay does not count. Both rules
            // search patient.MedicationsAdministered.
            var encountersComplyingNumerator = encounterPIsToEvaluate
                .Where(enc => patient.MedicationsAdministered.Any(ma =>
                    TemporalOps.StartsDuring(ma, enc)
                    && ma.ActivityCode.ValueSets.Contains(SubstanceAdministered_BreastMilk))
                    && !patient.MedicationsAdministered.Any(ma =>
                        ma.ActivityCode.ValueSets.Contains(SubstanceAdministered_DietaryIntake)
                        && TemporalOps.StartsDuring(ma, enc)))
                .ToList();

            // The numerator is set only when at least one encounter complies. A count of zero
            // leaves it untouched.
            if (encountersComplyingNumerator.Count > 0)
                result.SetNumerator((uint)encountersComplyingNumerator.Count);
    }
}
