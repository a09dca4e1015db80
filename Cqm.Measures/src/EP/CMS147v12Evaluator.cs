/*
 * Scores one patient against measure CMS147v12 as a proportion measure. CMS147v12Evaluator sets
 * the measure's identity and attaches one logic evaluator, and CMS147v12Population1Evaluator
 * supplies the population, denominator, exclusion and numerator checks. Each check tests the
 * patient's encounters, procedures or immunizations against value-set identifiers or bare codes,
 * inside a time window built from the measurement period's low bound. A passing check records 1 on
 * the shared LogicResult. A failing check leaves the result untouched and never writes 0.
 */
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP;

/// <summary>
/// Holds measure-level settings only; all population logic lives in the single evaluator that the
/// constructor registers.
/// </summary>
public class CMS147v12Evaluator : MeasureEvaluator
{
    public CMS147v12Evaluator() : base()
    {
        MeasureId = "CMS147v12";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        // Only one logic evaluator is added, so results for this measure come from the set named
        // Population1.
        AddLogic(new CMS147v12Population1Evaluator());
    }
}

/// <summary>
/// Each override reads only the patient and period it is given and reports through result, so the
/// methods share no state with each other.
/// </summary>
public class CMS147v12Population1Evaluator : LogicEvaluator
{
    /// <summary>
    /// These constants are value-set identifiers matched against ActivityCode.ValueSets. Several
    /// share a value: AllergyIntolerance_InfluenzaVaccination has the same value as
    /// ProcedurePerformed_InfluenzaVaccination, and AllergyIntolerance_InfluenzaVaccine has the
    /// same value as ImmunizationAdministered_InfluenzaVaccine.
    /// </summary>
    private const string AllergyIntolerance_EggSubstance =
        "2.16.840.1.113883.3.526.3.1537";

    private const string AllergyIntolerance_InfluenzaVaccination =
        "2.16.840.1.113883.3.526.3.402";

    private const string AllergyIntolerance_InfluenzaVaccine =
        "2.16.840.1.113883.3.526.3.1254";

    private const string AssessmentPerformed_PreviousReceiptofInfluenzaVaccine =
        "2.16.840.1.113883.3.526.3.1185";

    private const string Diagnosis_AllergytoEggs =
        "2.16.840.1.113883.3.526.3.1253";

    private const string Diagnosis_AllergytoInfluenzaVaccine =
        "2.16.840.1.113883.3.526.3.1256";

    private const string Diagnosis_IntoleranceToInfluenzaVaccine =
        "2.16.840.1.113883.3.526.3.1257";

    private const string EncounterPerformed_AnnualWellnessVisit =
        "2.16.840.1.113883.3.526.3.1240";

    private const string EncounterPerformed_CareServicesinLongTermResidentialFacility =
        "2.16.840.1.113883.3.464.1003.101.12.1014";

    private const string EncounterPerformed_DischargeServicesNursingFacility =
        "2.16.840.1.113883.3.464.1003.101.12.1013";

    private const string EncounterPerformed_EncounternIfluenza =
        "2.16.840.1.113883.3.526.3.1252";

    private const string EncounterPerformed_HomeHealthcareServices =
        "2.16.840.1.113883.3.464.1003.101.12.1016";

    private const string EncounterPerformed_NursingFacilityVisit =
        "2.16.840.1.113883.3.464.1003.101.12.1012";

    private const string EncounterPerformed_OfficeVisit =
        "2.16.840.1.113883.3.464.1003.101.12.1001";

    private const string EncounterPerformed_OutpatientConsultation =
        "2.16.840.1.113883.3.464.1003.101.12.1008";

    private const string EncounterPerformed_PatientProviderInteraction =
        "2.16.840.1.113883.3.526.3.1012";

    private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp =
        "2.16.840.1.113883.3.464.1003.101.12.1025";

    private const string EncounterPerformed_PreventiveCareServicesGroupCounseling =
        "2.16.840.1.113883.3.464.1003.101.12.1027";

    private const string EncounterPerformed_PreventiveCareServicesOther =
        "2.16.840.1.113883.3.464.1003.101.12.1030";

    private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17 =
        "2.16.840.1.113883.3.464.1003.101.12.1022";

    private const string EncounterPerformed_PreventiveCareServicesIndividualCounseling =
        "2.16.840.1.113883.3.464.1003.101.12.1026";

    private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp =
        "2.16.840.1.113883.3.464.1003.101.12.1023";

    private const string EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17 =
        "2.16.840.1.113883.3.464.1003.101.12.1024";

    private const string EncounterPerformed_OnlineAssessments =
        "2.16.840.1.113883.3.464.1003.101.12.1089";

    private const string EncounterPerformed_TelephoneVisits =
        "2.16.840.1.113883.3.464.1003.101.12.1080";

    /// <summary>
    /// This constant and the next are bare codes, not value-set identifiers. They are compared with
    /// ActivityCode.Code by exact string equality.
    /// </summary>
    private const string EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code =
        "99211";

    private const string EncounterPerformed_UnlistedPreventiveMedicineService =
        "99429";

    /// <summary>
    /// Changing this constant does not change Numerator, which repeats the same value as a string
    /// literal.
    /// </summary>
    private const string ImmunizationAdministered_InfluenzaVaccine =
        "2.16.840.1.113883.3.526.3.1254";

    private const string ImmunizationAdministered_InfluenzaVirusLAIVImmunization =
        "2.16.840.1.113883.3.464.1003.110.12.1087";

    private const string ProcedurePerformed_Hemodialysis =
        "2.16.840.1.113883.3.526.3.1083";

    /// <summary>
    /// Changing this constant does not change Numerator, which repeats the same value as a string
    /// literal.
    /// </summary>
    private const string ProcedurePerformed_InfluenzaVaccination =
        "2.16.840.1.113883.3.526.3.402";

    private const string ProcedurePerformed_InfluenzaVirusLAIVProcedure =
        "2.16.840.1.113883.3.464.1003.110.12.1088";

    private const string ProcedurePerformed_PeritonealDialysis =
        "2.16.840.1.113883.3.526.3.1084";

    private const string Reason_PatientReason =
        "2.16.840.1.113883.3.526.3.1008";

    private const string Reason_SystemReason =
        "2.16.840.1.113883.3.526.3.1009";

    private const string Reason_MedicalReason =
        "2.16.840.1.113883.3.526.3.1007";

    private const string Reason_InfluenzaVaccinationDeclined =
        "2.16.840.1.113883.3.526.3.1255";

    public CMS147v12Population1Evaluator() : base()
    {
        Name = "Population1";
    }

    /// <summary>
    /// Sets the initial population to 1 when the birth test passes and at least one activity test
    /// passes. Otherwise result is left as it was.
    /// </summary>
    public override void PatientPopulation(MeasureSubject subject,
        MeasureScoring calculation, PatientRoot patient,
        MeasurementPeriod period, LogicResult result)
    {
        // Compares Birth with the period's low bound using an offset of 6 in TemporalUnit.Month.
        // This test must hold for any of the activity tests below to count.
        var b1 = TemporalOps.StartsBeforeStart(patient.Birth, period,
            TemporalUnit.Month, TemporalBound.Low, 6, true);

        // An encounter qualifies if its code is in any of 17 value sets or equals one of the two
        // bare codes, and TemporalOps.During places it within the period. Any stops at the first
        // match and returns false for an empty encounter list.
        var initialPatientPopulation = patient.EncountersPerformed.Any(enc =>
            (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PatientProviderInteraction) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesIndividualCounseling) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesGroupCounseling) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesOther) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesNursingFacility) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits) || enc.ActivityCode.Code == EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code || enc.ActivityCode.Code == EncounterPerformed_UnlistedPreventiveMedicineService) && TemporalOps.During(enc, period));

        // Tests the Hemodialysis value set. Because it uses Overlaps, a procedure that begins
        // before the period or ends after it still counts.
        var ParticipationThisEncounter = patient.ProceduresPerformed.Any(pp =>
            pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_Hemodialysis) && TemporalOps.Overlaps(pp, period));

        // Tests the PeritonealDialysis value set with the same overlap rule.
        var HemodialysisThisEncounter = patient.ProceduresPerformed.Any(pp =>
            pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_PeritonealDialysis) && TemporalOps.Overlaps(pp, period));

        // The birth test is mandatory; the encounter test and the two procedure tests are
        // alternatives to each other.
        if (b1 && (initialPatientPopulation || ParticipationThisEncounter || HemodialysisThisEncounter))
        {
            result.SetPatientPopulation(1);
        }
    }

    /// <summary>
    /// Sets the denominator to 1 when a qualifying encounter starts inside InfluenzaSeason or a
    /// dialysis procedure overlaps that window. The birth test from PatientPopulation is not
    /// repeated here.
    /// </summary>
    public override void Denominator(MeasureSubject subject,
        PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // The window spans three months either side of the period's low bound. For example, a
        // period starting in January gives October of the prior year through April, so the window
        // reaches before the period itself.
        var InfluenzaSeason = new EventRef
        {
            EffectiveTime = new DateRangeRef
            {
                Low = period.EffectiveTime.Low.AddMonths(-3),
                High = period.EffectiveTime.Low.AddMonths(3)
            }
        };

        // Uses 13 of the encounter value sets plus the unlisted-preventive code. Unlike
        // PatientPopulation, it leaves out PatientProviderInteraction,
        // PreventiveCareServicesOther, OnlineAssessments, TelephoneVisits and the other bare code.
        // It also requires only the encounter's start to fall in the window.
        var b3 = patient.EncountersPerformed.Any(enc =>
            (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesIndividualCounseling) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesGroupCounseling) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesNursingFacility) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) || enc.ActivityCode.Code == EncounterPerformed_UnlistedPreventiveMedicineService) && TemporalOps.StartsDuring(enc, InfluenzaSeason));

        // Uses the same procedure tests as PatientPopulation, but checks them against
        // InfluenzaSeason instead of the measurement period.
        var ParticipationThisEncounter = patient.ProceduresPerformed.Any(pp =>
            pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_Hemodialysis) && TemporalOps.Overlaps(pp, InfluenzaSeason));

        var HemodialysisThisEncounter = patient.ProceduresPerformed.Any(pp =>
            pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_PeritonealDialysis) && TemporalOps.Overlaps(pp, InfluenzaSeason));

        if (b3 || ParticipationThisEncounter || HemodialysisThisEncounter)
        {
            result.SetDenominator(1);
        }
    }

    public override void DenominatorExclusion(MeasureSubject subject,
        PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Exclusion depends only on what HasHospice reports for the period; no other condition is
        // checked.
        if (patient.HasHospice(period))
        {
            result.SetDenominatorExclusion(1);
        }
    }

    /// <summary>
    /// Sets the numerator to 1 when a non-negated influenza vaccination procedure or immunization
    /// falls inside the window defined below.
    /// </summary>
    public override void Numerator(MeasureSubject subject,
        PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // The window spans six months either side of the period's low bound. For example, a period
        // starting in January gives July of the prior year through July of the measured year.
        var BetweenJuly1YearPriortoPeriodandJune30ofMeasurementPeriod = new EventRef
        {
            EffectiveTime = new DateRangeRef
            {
                Low = period.EffectiveTime.Low.AddMonths(-6),
                High = period.EffectiveTime.Low.AddMonths(6)
            }
        };

        // Records with Negation set are skipped, so a documented non-performance cannot satisfy
        // the numerator. The first literal equals ProcedurePerformed_InfluenzaVaccination, and
        // placement is judged by TemporalOps.During.
        var Num1 = patient.ProceduresPerformed.Any(pp =>
            !pp.Negation && (pp.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.526.3.402") || pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_InfluenzaVirusLAIVProcedure)) && TemporalOps.During(pp, BetweenJuly1YearPriortoPeriodandJune30ofMeasurementPeriod));

        // Applies the same negation and window rules to immunizations. The literal here equals
        // ImmunizationAdministered_InfluenzaVaccine.
        var Num2 = patient.ImmunizationAdministered.Any(pp =>
            !pp.Negation && (pp.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.526.3.1254") || pp.ActivityCode.ValueSets.Contains(ImmunizationAdministered_InfluenzaVirusLAIVImmunization)) && TemporalOps.During(pp, BetweenJuly1YearPriortoPeriodandJune30ofMeasurementPeriod));

        // Either source alone is enough to count the patient.
        if (Num1 || Num2)
        {
            result.SetNumerator(1);
        }
    }
}
