/*
 * Evaluates one population of a quality measure over a single patient record. Adults with an
 * inpatient discharge encounter during the measurement period that overlaps a heart failure
 * diagnosis form the initial population. Those encounters, narrowed by a low ejection fraction or
 * a moderate-or-severe LVSD diagnosis, form the denominator. A beta blocker discharge medication
 * gives the numerator, and heart rate, diagnosis, allergy and negation-reason checks give
 * exceptions. Each step reads the encounter list saved by the step before it in result.Encounters
 * under a string key, so PatientPopulation must run before Denominator, and Denominator before
 * Numerator and DenominatorException.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;

public class CMS144v10Population2Evaluator : LogicEvaluator
{
    /// <summary>
    /// Most of these identifiers are matched against a record's ValueSets collection (activity,
    /// severity or reason code). The two entries named with a trailing code or a substance name are
    /// instead compared with ActivityCode.Code directly.
    /// </summary>
    const string AllergyIntolerance_BetaBlockerTherapyIngredient = "2.16.840.1.113883.3.526.3.1493";
    const string AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction = "373254001";
    const string DeviceApplied_CardiacPacer = "2.16.840.1.113883.3.526.3.1193";
    const string Diagnosis_AllergytoBetaBlockerTherapy = "2.16.840.1.113883.3.526.3.1177";
    const string Diagnosis_Arrhythmia = "2.16.840.1.113883.3.526.3.366";
    const string Diagnosis_Asthma = "2.16.840.1.113883.3.526.3.362";
    const string Diagnosis_AtrioventricularBlock = "2.16.840.1.113883.3.526.3.367";
    const string Diagnosis_Bradycardia = "2.16.840.1.113883.3.526.3.412";
    const string Diagnosis_CardiacPacerinSitu = "2.16.840.1.113883.3.526.3.368";
    const string Diagnosis_HeartFailure = "2.16.840.1.113883.3.526.3.376";
    const string Diagnosis_Hypotension = "2.16.840.1.113883.3.526.3.370";
    const string Diagnosis_IntolerancetoBetaBlockerTherapy = "2.16.840.1.113883.3.526.3.1178";
    const string Diagnosis_LeftVentricularSystolicDysfunction_Code = "134401001";
    const string Diagnosis_ModerateorSevereLVSD = "2.16.840.1.113883.3.526.3.1090";
    const string DiagnosticStudyPerformed_EjectionFraction = "2.16.840.1.113883.3.526.3.1134";
    const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
    const string EncounterPerformed_DischargeServicesHospitalInpatient = "2.16.840.1.113883.3.464.1003.101.12.1007";
    const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
    const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";
    const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
    const string EncounterPerformed_PatientProviderInteraction = "2.16.840.1.113883.3.526.3.1012";
    const string Medication_BetaBlockerTherapyforLVSD = "2.16.840.1.113883.3.526.3.1184";
    const string PhysicalExamPerformed_Heartrate = "2.16.840.1.113883.3.526.3.1176";
    const string PatientReason = "2.16.840.1.113883.3.526.3.1008";
    const string SystemReason = "2.16.840.1.113883.3.526.3.1009";
    const string MedicalReason = "2.16.840.1.113883.3.526.3.1007";
    const string ModerateOrSevere = "2.16.840.1.113883.3.526.3.1092";
    /// <summary>
    /// These two are not codes but keys under which encounter lists are stored in result.Encounters
    /// and handed from one step to the next.
    /// </summary>
    const string HeartFailureInpatientEncounter = ("Heart Failure Inpatient Encounter");
    const string ModerateOrSevereLVSDHInpatientEncounter = ("ModerateOrSevereLVSDHFInpatientEncounter");
    public CMS144v10Population2Evaluator() => Name = "Population2";
    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation,
                                         PatientRoot patient, MeasurementPeriod period,
                                         LogicResult result)
    {
        // The 18-year offset, with the inclusive flag, is checked from the birth time against the
        // period's low bound, so isAdult reflects age at the start of the period.
        var isAdult = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 18, true);
        // Keeps discharge encounters that fall during the period, then only those overlapping at
        // least one heart failure diagnosis. The diagnosis itself need not lie inside the period;
        // it only has to overlap the encounter.
        var ipp = patient.EncountersPerformed.Where(enc => TemporalOps.During(enc, period) &&
                                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient))
                                  .ToList()
                                  .Where(ff => patient.Diagnosis
                                                      .Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_HeartFailure)
                                                            && TemporalOps.Overlaps(d, ff)))
                                  .ToList();
        // Both conditions are needed. With no matching encounter nothing is stored under the key,
        // and the later steps index that key directly.
        if (isAdult && ipp.Any())
        {
            result.SetPatientPopulation(1);
            result.Encounters.Add(HeartFailureInpatientEncounter, ipp);
        }
    }
    public override void Denominator(MeasureSubject subject,
                                   PatientRoot patient, MeasurementPeriod period,
                                   LogicResult result)
    {
        // Reads the list saved by PatientPopulation, so this step depends on that key having been
        // added.
        var ipp = result.Encounters[HeartFailureInpatientEncounter];
        // First route: an ejection fraction study that starts no later than the encounter ends
        // (zero-minute offset), with a non-string, non-empty result whose value converts below 40.
        // A value of 35 qualifies, 40 does not, and string-typed results are skipped.
        var msot = ipp.Where(hfe => patient.DiagnosticStudyPerformed.Any(dsp => dsp.ActivityCode.ValueSets.Contains(DiagnosticStudyPerformed_EjectionFraction)
                                                                        && TemporalOps.StartsBeforeEnd(dsp, hfe, TemporalUnit.Minute, TemporalBound.Low, 0)
                                                                        && dsp.Result != null
                                                                        && !dsp.Result.IsTypeST && !String.IsNullOrEmpty(dsp.Result.Value)
                                                                        && dsp.Result.Value.ToDouble() < 40)).ToList();
     
        // Second route: any diagnosis in the moderate-or-severe LVSD value set that starts by the
        // encounter's end.
        var msa = ipp.Where(hfe => patient.Diagnosis.Any(dia => dia.ActivityCode.ValueSets.Contains(Diagnosis_ModerateorSevereLVSD)
                                                          && TemporalOps.StartsBeforeEnd(dia, hfe, TemporalUnit.Minute, TemporalBound.Low, 0))).ToList();

        // Third route: the plain LVSD code, accepted only with a severity in the ModerateOrSevere
        // value set; a diagnosis with no severity code is ruled out.
        var msdr = ipp.Where(hfe => patient.Diagnosis.Any(dia => dia.ActivityCode.Code == Diagnosis_LeftVentricularSystolicDysfunction_Code
                                                           && TemporalOps.StartsBeforeEnd(dia, hfe, TemporalUnit.Minute, TemporalBound.Low, 0)
                                                           && dia.SeverityCode != null && dia.SeverityCode.ValueSets.Contains(ModerateOrSevere))).ToList();
        // Any one of the three routes is enough. The combined list can hold the same encounter
        // more than once, but later steps only test it with Any, so repeats do not change their
        // results.
        if (msot.Count > 0 || msa.Count > 0 || msdr.Count > 0)
        {
            result.SetDenominator(1);
            msot.AddRange(msa);
            msot.AddRange(msdr);
            result.Encounters.Add(ModerateOrSevereLVSDHInpatientEncounter, msot);
        }
    }
    public override void Numerator(MeasureSubject subject, PatientRoot patient,
                                 MeasurementPeriod period, LogicResult result)
    {
        // Counts the patient when any stored encounter has a non-negated beta blocker discharge
        // medication starting during it. Negated entries are examined for reasons in
        // DenominatorException instead.
        if (result.Encounters[ModerateOrSevereLVSDHInpatientEncounter].Any(msot => patient.MedicationsDischarge.Any(med => !med.Negation
                                                                                 && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD)
                                                                                 && TemporalOps.StartsDuring(med, msot))))
        {
            result.SetNumerator(1);
        }
    }
    public override void DenominatorException(MeasureSubject subject,
                                            PatientRoot patient, MeasurementPeriod period,
                                            LogicResult result)
    {
        // Reads the list saved by Denominator; every exception below is tested against these
        // encounters only.
        var msot = result.Encounters[ModerateOrSevereLVSDHInpatientEncounter];

        // Both flags start false and stay false when the matching heart rate reading is missing.
        var hvermtv = false; var hrub50 = false;

        // Picks the newest heart rate exam by start time across the whole record, not limited to
        // any encounter.
        var mostrecentHeartRate = patient.PhysicalExamsPerformed.Where(pep => pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate)).MostRecent(mr => mr.EffectiveTime.Low);

        // Picks the newest heart rate exam that starts before the newest one. For readings at
        // 08:00, 09:00 and 10:00, this is the 09:00 reading.
        var mostrecentPriorHeartRate = patient.PhysicalExamsPerformed.Where(pep => pep.ActivityCode.ValueSets
            .Contains(PhysicalExamPerformed_Heartrate) && TemporalOps.StartsBeforeStart(pep, mostrecentHeartRate, TemporalUnit.Minute, TemporalBound.Low, 0)).MostRecent(mr => mr.EffectiveTime.Low);
        if (mostrecentHeartRate != null)
        {
            // True when the newest reading lies during some stored encounter and converts below
            // 50. For example, 48 sets the flag and 50 does not.
            hvermtv = msot.Any(msd => TemporalOps.During(mostrecentHeartRate, msd)
                                                               && mostrecentHeartRate.Result != null && !mostrecentHeartRate.Result.IsTypeST
                                                               && !String.IsNullOrEmpty(mostrecentHeartRate.Result.Value) && mostrecentHeartRate.Result.Value.ToDouble() < 50);
        }
        if (mostrecentPriorHeartRate != null)
        {
            // The same test applied to the prior reading. Both flags together mean two consecutive
            // readings under 50, each inside a stored encounter.
            hrub50 = msot.Any(msd => TemporalOps.During(mostrecentPriorHeartRate, msd)
                                                                    && mostrecentPriorHeartRate.Result != null && !mostrecentPriorHeartRate.Result.IsTypeST
                                                                    && !String.IsNullOrEmpty(mostrecentPriorHeartRate.Result.Value) && mostrecentPriorHeartRate.Result.Value.ToDouble() < 50);
        }
       


// Both the newest and the prior reading must fall inside the same qualifying encounter and be
// under 50. For example, readings of 48 and 45 qualify, but 48 and 52 do not.
var htmdrmbirl =  hvermtv && hrub50 && msot.Any(msd => TemporalOps.During(mostrecentHeartRate, msd) && TemporalOps.During(mostrecentPriorHeartRate, msd));

        // A negated beta blocker discharge medication starting during a stored encounter counts
        // only if it carries a reason code in the patient, system or medical reason value sets. A
        // negation with no reason or reason code does not count.
        var hsd = msot.Any(msd => patient.MedicationsDischarge.Any(med => TemporalOps.StartsDuring(med, msd) && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD)
                                                                    && med.Negation && med.NegationReason != null && med.NegationReason.ReasonCode != null
                                                                    && (med.NegationReason.ReasonCode.ValueSets.Contains(PatientReason)
                                                                    || med.NegationReason.ReasonCode.ValueSets.Contains(SystemReason) || med.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason))));

        // This and the following diagnosis flags are true when a diagnosis from one value set
        // overlaps any stored encounter; diagnoses outside every encounter are ignored.
        var doc = msot.Any(msd => patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_Arrhythmia)));

        var hd = msot.Any(msd => patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_Hypotension)));

        var ad = msot.Any(msd => patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_Asthma)));

        var htiwbbtd = msot.Any(msd => patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_AllergytoBetaBlockerTherapy)));

        var iwbbtd = msot.Any(msd => patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_IntolerancetoBetaBlockerTherapy)));

        var bd = msot.Any(msd => patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_Bradycardia)));

        // Combines two sources. Medication allergies match by the ingredient value set, while
        // allergy-intolerance entries match by that value set or by the single substance code.
        var airwbtiased = msot.Any(msd => patient.MedicationAllergies.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_BetaBlockerTherapyIngredient))) ||
                                msot.Any(msd => patient.AllergyIntolerance.Any(diag => TemporalOps.Overlaps(diag, msd) && (diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_BetaBlockerTherapyIngredient) || diag.ActivityCode.Code == AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction)));

        // Atrioventricular block counts only when the patient has no cardiac pacer in situ
        // diagnosis and no applied cardiac pacer device for that encounter.
        var avbhnpidi = msot.Any(msd => patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_AtrioventricularBlock)) && !patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_CardiacPacerinSitu)) && !patient.DeviceApplied.Any(diag => OverlapsAfterExtensions.OverlapsAfter(diag, msd) && diag.ActivityCode.ValueSets.Contains(DeviceApplied_CardiacPacer)));

        // The same atrioventricular block exception, with the pacer device checked first.
        var dcpovistra = msot.Any(msd => patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_AtrioventricularBlock)) && !patient.DeviceApplied.Any(diag => OverlapsAfterExtensions.OverlapsAfter(diag, msd) && diag.ActivityCode.ValueSets.Contains(DeviceApplied_CardiacPacer)) && !patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_CardiacPacerinSitu)));


        // The flags are independent, so any single one sets the exception.
        if (htmdrmbirl || hsd || doc || hd || ad || htiwbbtd || iwbbtd || bd || airwbtiased || avbhnpidi || dcpovistra)
        {
            result.SetDenominatorException(1);
        }
    }

}
