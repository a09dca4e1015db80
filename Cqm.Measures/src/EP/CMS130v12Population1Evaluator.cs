/*
 * Evaluates one patient against this colorectal screening measure for one measurement period:
 * initial population with two age strata, denominator exclusions, and numerator. PatientPopulation
 * computes its age-and-encounter expression once and reuses it to gate both stratum assignments,
 * so a stratum is recorded only for patients also placed in the population. Exclusions combine
 * local diagnosis and colectomy checks with shared patient helpers for hospice, frailty, nursing
 * home and palliative care. The numerator accepts any one of five screening types, each with its
 * own window relative to the period.
 */
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP;

public class CMS130v12Population1Evaluator : LogicEvaluator
{
    // Valuesets
    const string Diagnosis_MalignantNeoplasmofColon = "2.16.840.1.113883.3.464.1003.108.12.1001"; // Diagnosis: Malignant Neoplasm of Colon
    const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240"; // Encounter, Performed: Annual Wellness Visit
    const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016"; // Encounter, Performed: Home Healthcare Services
    const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001"; // Encounter, Performed: Office Visit
    const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025"; // Encounter, Performed: Preventive Care Services - Established Office Visit, 18 and Up
    const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023"; // Encounter, Performed: Preventive Care Services-Initial Office Visit, 18 and Up
    const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089"; // Encounter, Performed: Online Assessments
    const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080"; // Encounter, Performed: Telephone Visits
    const string LaboratoryTestPerformed_FecalOccultBloodTestFOBT = "2.16.840.1.113883.3.464.1003.198.12.1011"; // Laboratory Test, Performed: Fecal Occult Blood Test (FOBT)
    const string LaboratoryTestPerformed_FITDNA = "2.16.840.1.113883.3.464.1003.108.12.1039"; // Laboratory Test, Performed: FIT DNA
    const string DiagnosticStudyPerformed_CTColonography = "2.16.840.1.113883.3.464.1003.108.12.1038"; // Diagnostic Study, Performed: CT Colonography
    const string ProcedurePerformed_Colonoscopy = "2.16.840.1.113883.3.464.1003.108.12.1020"; // Procedure, Performed: Colonoscopy
    const string ProcedurePerformed_FlexibleSigmoidoscopy = "2.16.840.1.113883.3.464.1003.198.12.1010"; // Procedure, Performed: Flexible Sigmoidoscopy
    /// <summary>
    /// Used only as an exclusion: a colectomy that ends before the period end removes the patient.
    /// </summary>
    const string ProcedurePerformed_TotalColectomy = "2.16.840.1.113883.3.464.1003.198.12.1019"; // Procedure, Performed: Total Colectomy

    // Stratification values
    public const string Stratum1 = "Stratum 1";
    /// <summary>
    /// Public, unlike the value set constants, so code outside this class can refer to these
    /// labels.
    /// </summary>
    public const string Stratum2 = "Stratum 2";

    public CMS130v12Population1Evaluator()
    {
        Name = "Population1";

        // Both labels are registered at construction; PatientPopulation later passes these same
        // strings to SetStratum.
        AddStratum(Stratum1);
        AddStratum(Stratum2);
    }

    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient,
        MeasurementPeriod period, LogicResult result)
    {
        // The age bounds come first: birth against the period end with a 46-year offset (Low
        // bound, passed true) and against the period start with a 75-year offset (High bound,
        // passed false). The encounter list has seven value sets and, unlike the CMS127 logic, no
        // exact code match.
        bool encounterBooleanExpression =
                  // Initial Population 1
                  patient.Birth.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.Low, 46, true) &&
                  patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 75, false) &&
                  // Initial Population 2
                  patient.EncountersPerformed.Any(enc => enc.During(period) &&
                        (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                         enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) ||
                         enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                         enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) ||
                         enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp) ||
                         enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                         enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))) // eCQM Code Mapping
        ;

        if (encounterBooleanExpression)
            result.SetPatientPopulation(1);

        // Shares the population's 46-year lower check but uses a 49-year cap instead of 75.
        bool stratum1BooleanExpression =
            // Initial Population 1
                  patient.Birth.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.Low, 46, true) &&
                  patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 49, false) // Range 45-49
            ;

        // Also requiring the population expression means a patient outside the population gets no
        // stratum even if the age check passes.
        if (encounterBooleanExpression && stratum1BooleanExpression)
            result.SetStratum(Stratum1);

        // Starts at a 50-year offset and keeps the population's 75-year cap. The strata are
        // computed independently, so nothing in this method prevents both SetStratum calls for one
        // patient; whether the age checks can both hold depends on the date helpers.
        bool stratum2BooleanExpression =
            // Initial Population 1
                                        patient.Birth.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.Low, 50, true) &&

                  // Specific Population 2
                  patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 75, false) // Range 50-75
            ;

        if (encounterBooleanExpression && stratum2BooleanExpression)
            result.SetStratum(Stratum2);
    }

    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient,
        MeasurementPeriod period, LogicResult result)
    {
        // A colon cancer diagnosis counts if it starts concurrent with or before the period end; a
        // total colectomy counts if it ends before the period end. The remaining checks are
        // delegated to patient helpers that take only the period. The || chain stops at the first
        // true term, so later helpers are not called once an exclusion is found.
        bool boolDenominatorExclusionExpression =
                  // Denominator Exclusions
                  patient.Diagnosis.Any(pp => pp.ActivityCode.ValueSets.Contains(
                      Diagnosis_MalignantNeoplasmofColon) &&
                                  (pp.StartsConcurrent(period) ||
                                  pp.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0)))
                  || patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(
                      ProcedurePerformed_TotalColectomy) && pp.EndsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0) // eCQM Code Mapping
                  )
                  || patient.HasHospice(period)
                  || patient.AIFrailLTCFIsAge66OlderWithAdvancedIllnessAndFrailty(period)
                  || patient.AIFrailLTCFIsAge66OlderLivingLongTermNursingHome(period)
                  || patient.PalliativeCareInPeriod(period);

        if (boolDenominatorExclusionExpression)
            result.SetDenominatorExclusion(1);
    }

    public override void Numerator(MeasureSubject subject, PatientRoot patient,
        MeasurementPeriod period, LogicResult result)
    {
        // Each procedure or study passes through either a lookback check from the period start
        // (colonoscopy 10 years, sigmoidoscopy 4, CT colonography 5) or an end before the period
        // end. Only the lab tests also require a non-null Result: FOBT must fall during the
        // period, while FIT DNA uses a 2-year start lookback or a start before the period end.
        // Colonoscopy and sigmoidoscopy are separate Any calls, so ProceduresPerformed may be
        // scanned twice.
        bool measureBooleanExpression =
              // Numerator
              patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_Colonoscopy)
                    && (pp.EndsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 10, true) || // eCQM Code Mapping
                        pp.EndsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0)))
              || (patient.LaboratoryTestPerformed.Any(ltp => (ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_FecalOccultBloodTestFOBT))
                                                       && ltp.During(period) && ltp.Result != null))
              || patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_FlexibleSigmoidoscopy)
                                                       && (pp.EndsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 4, true) || // eCQM Code Mapping
                                                           pp.EndsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0)))
              || patient.LaboratoryTestPerformed.Any(ltp => (ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_FITDNA)
                                                       && ltp.Result != null &&
                                                       (ltp.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 2, true) || //eCQM Code Mapping
                                                        ltp.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0))))
              || patient.DiagnosticStudyPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(DiagnosticStudyPerformed_CTColonography)
                                                          && (pp.EndsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 5, true) || // eCQM Code Mapping
                                                              pp.EndsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0)));

        if (measureBooleanExpression)
            result.SetNumerator(1);
    }
}
