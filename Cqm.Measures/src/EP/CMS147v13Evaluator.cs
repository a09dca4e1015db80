/*
 * Decides, for one patient and one measurement period, whether they belong to an
 * influenza-vaccination proportion measure's population, denominator, exclusion and numerator.
 * CMS147v13Evaluator sets the measure's identity, patient subject and proportion scoring, and
 * registers one logic evaluator. That evaluator has four overrides, and each reads the patient's
 * coded records against a time window. Each override records a 1 on the shared LogicResult only
 * when its criteria pass and otherwise leaves the result untouched. None of them reads another's
 * outcome, so the shown code needs no particular call order.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;

/// <summary>
/// This is a proportion measure per patient with a single population, evaluated by
/// CMS147v13Population1Evaluator.
/// </summary>
public class CMS147v13Evaluator : MeasureEvaluator
{
    /// <summary>
    /// The measure has no logic until this constructor registers its single population evaluator.
    /// </summary>
    public CMS147v13Evaluator()
    {
        // This identifier string is the measure's only distinguishing value set here, so keep it
        // matching the evaluator's version.
        MeasureId = "CMS147v13";
        // The subject is patient-level, so each logic method decides once per patient rather than
        // once per encounter.
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        // The logic is added exactly once, so this measure reports a single population set.
        AddLogic(new CMS147v13Population1Evaluator());
    }
}

/// <summary>
/// Holds the value-set identifiers and two literal codes that the overrides match against activity
/// codes. It keeps no per-patient state between calls.
/// </summary>
public class CMS147v13Population1Evaluator : LogicEvaluator
{
    /// <summary>
    /// Most constants are value-set identifiers that are tested with ValueSets.Contains. The two
    /// constants ending in "99211" and "99429" are instead compared directly with
    /// ActivityCode.Code.
    /// </summary>
    private const string AllergyIntolerance_EggSubstance = "2.16.840.1.113883.3.526.3.1537";
    private const string AllergyIntolerance_InfluenzaVaccination = "2.16.840.1.113883.3.526.3.402";
    private const string AllergyIntolerance_InfluenzaVaccine = "2.16.840.1.113883.3.526.3.1254";
    private const string AssessmentPerformed_PreviousReceiptofInfluenzaVaccine = "2.16.840.1.113883.3.526.3.1185";
    private const string Diagnosis_AllergytoEggs = "2.16.840.1.113883.3.526.3.1253";
    private const string Diagnosis_AllergytoInfluenzaVaccine = "2.16.840.1.113883.3.526.3.1256";
    private const string Diagnosis_IntoleranceToInfluenzaVaccine = "2.16.840.1.113883.3.526.3.1257";
    private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
    private const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
    private const string EncounterPerformed_DischargeServicesNursingFacility = "2.16.840.1.113883.3.464.1003.101.12.1013";
    private const string EncounterPerformed_EncounternIfluenza = "2.16.840.1.113883.3.526.3.1252";
    private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
    private const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";
    private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    private const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
    private const string EncounterPerformed_PatientProviderInteraction = "2.16.840.1.113883.3.526.3.1012";
    private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
    private const string EncounterPerformed_PreventiveCareServicesGroupCounseling = "2.16.840.1.113883.3.464.1003.101.12.1027";
    private const string EncounterPerformed_PreventiveCareServicesOther = "2.16.840.1.113883.3.464.1003.101.12.1030";
    private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
    private const string EncounterPerformed_PreventiveCareServicesIndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
    private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
    private const string EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
    private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
    private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
    private const string EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code = "99211";
    private const string EncounterPerformed_UnlistedPreventiveMedicineService = "99429";
    /// <summary>
    /// This holds the same string as AllergyIntolerance_InfluenzaVaccine, and
    /// ProcedurePerformed_InfluenzaVaccination equals AllergyIntolerance_InfluenzaVaccination, so
    /// changing one of a pair does not change the other.
    /// </summary>
    private const string ImmunizationAdministered_InfluenzaVaccine = "2.16.840.1.113883.3.526.3.1254";
    private const string ImmunizationAdministered_InfluenzaVirusLAIVImmunization = "2.16.840.1.113883.3.464.1003.110.12.1087";
    private const string ProcedurePerformed_Hemodialysis = "2.16.840.1.113883.3.526.3.1083";
    private const string ProcedurePerformed_InfluenzaVaccination = "2.16.840.1.113883.3.526.3.402";
    private const string ProcedurePerformed_InfluenzaVirusLAIVProcedure = "2.16.840.1.113883.3.464.1003.110.12.1088";
    private const string ProcedurePerformed_PeritonealDialysis = "2.16.840.1.113883.3.526.3.1084";
    private const string Reason_PatientReason = "2.16.840.1.113883.3.526.3.1008";
    private const string Reason_SystemReason = "2.16.840.1.113883.3.526.3.1009";
    private const string Reason_MedicalReason = "2.16.840.1.113883.3.526.3.1007";
    private const string Reason_InfluenzaVaccinationDeclined = "2.16.840.1.113883.3.526.3.1255";

    public CMS147v13Population1Evaluator()
    {
        // The name labels this logic's results, matching the "Population1" suffix of the class.
        Name = "Population1";
    }

    /// <summary>
    /// Computes the age test and three record tests first, then combines them. A patient qualifies
    /// by age plus at least one qualifying encounter or dialysis procedure.
    /// </summary>
    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Compares the birth time against the period's low bound with a 6-month offset. Both the
        // unit and the offset are passed explicitly, so the age rule changes only here.
        var patientAgeMeetsCriteria = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Month, TemporalBound.Low, 6, true);

        // An encounter qualifies when its code is in any listed value set, or equals one of two
        // literal codes, and it also falls During the full measurement period. Without the
        // parentheses around the OR chain, the time test would bind only to the last code check.
        var encounterPerformedCriteria = patient.EncountersPerformed.Any(enc =>
            (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PatientProviderInteraction)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesIndividualCounseling)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesGroupCounseling)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesOther)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesNursingFacility)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)
                                         || enc.ActivityCode.Code == EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code
                                         || enc.ActivityCode.Code == EncounterPerformed_UnlistedPreventiveMedicineService)
                                         && TemporalOps.During(enc, period));

        // Dialysis only needs to Overlap the period, which is looser than the During rule used for
        // encounters. A procedure that started before the period still counts.
        var procedurePerformedHemodialysis = patient.ProceduresPerformed.Any(pp =>
                                       pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_Hemodialysis)
                                       && TemporalOps.Overlaps(pp, period));

        var procedurePerformedPeritonealDialysis = patient.ProceduresPerformed.Any(pp =>
                                       pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_PeritonealDialysis)
                                       && TemporalOps.Overlaps(pp, period));

        // All three record checks are already computed, so the OR only combines booleans. An empty
        // encounter or procedure list simply yields false for that branch.
        var populationCriteria = (patientAgeMeetsCriteria && ((encounterPerformedCriteria) || (procedurePerformedHemodialysis) || (procedurePerformedPeritonealDialysis)));

        if (populationCriteria)
        {
            // Nothing is written on failure, so a patient who fails keeps whatever population
            // value the result already had.
            result.SetPatientPopulation(1);
        }
    }

    /// <summary>
    /// The denominator uses a window centred on the period start instead of the whole period. Its
    /// encounter list is narrower than the population's: it drops patient-provider interaction,
    /// online assessments, telephone visits and the "99211" code.
    /// </summary>
    public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // The window runs from three months before to three months after the period's low bound.
        // For example, a period starting in month 1 gives a window from month 10 of the prior year
        // to month 4, so six months in all.
        var InfluenzaSeason = new EventRef()
        {
            EffectiveTime = new DateRangeRef()
            {
                Low = period.EffectiveTime.Low.AddMonths(-3),
                High = period.EffectiveTime.Low.AddMonths(3)
            }
        };

        // Here an encounter only has to start inside the window (StartsDuring), so one that begins
        // near the window's end and runs past it still counts.
        var encounterPerformedCriteria = patient.EncountersPerformed.Any(enc =>
            (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesIndividualCounseling)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesGroupCounseling)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesNursingFacility)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17)
                                         || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp)
                                         || enc.ActivityCode.Code == EncounterPerformed_UnlistedPreventiveMedicineService)
                                         && TemporalOps.StartsDuring(enc, InfluenzaSeason));

        // Dialysis procedures count if they overlap the window at all, matching the looser overlap
        // rule used in the population check.
        var procedurePerformedHemodialysis = patient.ProceduresPerformed.Any(pp =>
                                       pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_Hemodialysis)
                                       && TemporalOps.Overlaps(pp, InfluenzaSeason));

        var procedurePerformedPeritonealDialysis = patient.ProceduresPerformed.Any(pp =>
                                       pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_PeritonealDialysis)
                                       && TemporalOps.Overlaps(pp, InfluenzaSeason));

        // There is no age test here, so the denominator relies on the population step for age.
        var denominatorCriteria = (encounterPerformedCriteria || procedurePerformedHemodialysis || procedurePerformedPeritonealDialysis);

        if (denominatorCriteria)
        {
            result.SetDenominator(1);
        }
    }

    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Hospice status during the period is the only exclusion test. It is delegated to
        // HasHospice, and a 1 is recorded only when that returns true.
        if (patient.HasHospice(period))
        {
            result.SetDenominatorExclusion(1);
        }
    }

    /// <summary>
    /// A patient is in the numerator when any non-negated influenza vaccination procedure or
    /// immunization falls During a twelve-month window around the period start.
    /// </summary>
    public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // The window is six months either side of the period's low bound. For a period starting in
        // month 1, it runs from month 7 of the prior year to month 7, and During decides whether
        // those boundary instants count.
        var BetweenJuly1YearPriortoPeriodandJune30ofMeasurementPeriod = new EventRef()
        {
            EffectiveTime = new DateRangeRef()
            {
                Low = period.EffectiveTime.Low.AddMonths(-6),
                High = period.EffectiveTime.Low.AddMonths(6)
            }
        };

        // Records with Negation set mean the act is documented as not done, so they are skipped.
        // Either of the two procedure value sets is enough.
        var procedurePerformedInfluenzaVaccination = patient.ProceduresPerformed.Any(pp =>
                                        !pp.Negation
                                        && (pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_InfluenzaVaccination)
                                       || pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_InfluenzaVirusLAIVProcedure))
                                       && TemporalOps.During(pp, BetweenJuly1YearPriortoPeriodandJune30ofMeasurementPeriod));

        // This applies the same negation and window rules to the immunization list, so a vaccine
        // recorded under either procedures or immunizations satisfies the numerator.
        var immunizationAdministeredInfluenzaVaccine = patient.ImmunizationAdministered.Any(pp =>
                                        !pp.Negation
                                        && (pp.ActivityCode.ValueSets.Contains(ImmunizationAdministered_InfluenzaVaccine)
                                       || pp.ActivityCode.ValueSets.Contains(ImmunizationAdministered_InfluenzaVirusLAIVImmunization))
                                       && TemporalOps.During(pp, BetweenJuly1YearPriortoPeriodandJune30ofMeasurementPeriod));

        // The numerator does not check denominator membership, so it may be set for a patient
        // outside the denominator.
        var numeratorCriteria = (procedurePerformedInfluenzaVaccination || immunizationAdministeredInfluenzaVaccine);

        if (numeratorCriteria)
        {
            // As in the other overrides, only success is written, and the result is never reset to
            // 0 here.
            result.SetNumerator(1);
        }
    }

}
