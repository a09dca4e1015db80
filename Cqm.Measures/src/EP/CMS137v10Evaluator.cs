/*
 * Evaluates a patient-level proportion measure against one patient's record. The outer evaluator
 * registers two population logic objects. The population logic shown computes population
 * membership with two age strata, a denominator exclusion and a numerator. Each of its three
 * overridden methods rebuilds the same list of in-period encounters from nine encounter value sets
 * and picks the earliest dependence diagnosis that starts during one of them. It then tests other
 * records against that diagnosis. Nothing is cached between the calls; each method writes its
 * outcome into the LogicResult passed in.
 */
using System.Linq;
using Cqm.Models;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;

/// <summary>
/// Fixes the measure id, patient subject and proportion scoring, then registers two population
/// logic evaluators.
/// </summary>
public class CMS137v10Evaluator : MeasureEvaluator
{
    public CMS137v10Evaluator()
    {
        MeasureId = "CMS137v10";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS137v10Population1Evaluator());
        AddLogic(new CMS137v10Population2Evaluator());
    }
}

public class CMS137v10Population1Evaluator : LogicEvaluator
{
    /// <summary>
    /// The new modifier hides an inherited member of the same name. These labels are registered in
    /// the constructor and passed to SetStratum, so the two uses must match exactly.
    /// </summary>
    public new const string Stratum1 = "Stratum 1";
    public new const string Stratum2 = "Stratum 2";

    #region Value Sets
    /// <summary>
    /// A record matches a value set when its ActivityCode.ValueSets contains that OID string.
    /// </summary>
    protected const string Diagnosis_AlcoholDrugDependence
            = "2.16.840.1.113883.3.464.1003.106.12.1001";
    protected const string EncounterPerformed_DetoxificationVisit
            = "2.16.840.1.113883.3.464.1003.101.12.1059";
    protected const string EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge
            = "2.16.840.1.113883.3.464.1003.101.12.1006";
    protected const string EncounterPerformed_DischargeServicesHospitalInpatient
            = "2.16.840.1.113883.3.464.1003.101.12.1007";
    protected const string EncounterPerformed_EmergencyDepartmentVisit
            = "2.16.840.1.113883.3.464.1003.101.12.1010";
    protected const string EncounterPerformed_HospitalInpatientVisitInitial
            = "2.16.840.1.113883.3.464.1003.101.12.1004";
    protected const string EncounterPerformed_HospitalObservationCareInitial
            = "2.16.840.1.113883.3.464.1003.101.12.1002";
    protected const string EncounterPerformed_OfficeVisit
            = "2.16.840.1.113883.3.464.1003.101.12.1001";
    /// <summary>
    /// Unlike the other value-set constants, these two are private, so subclasses cannot reference
    /// them.
    /// </summary>
    private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
    private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
    protected const string InterventionPerformed_AlcoholandDrugDependenceTreatment
            = "2.16.840.1.113883.3.464.1003.106.12.1005";
    protected const string InterventionPerformed_PsychVisitPsychotherapy
            = "2.16.840.1.113883.3.526.3.1496";
    protected const string MedicationOrder_OpiateAntagonists
            = "2.16.840.1.113883.3.464.1003.198.12.1132";
    #endregion

    /// <summary>
    /// Names this logic Population1 and registers the two stratum labels that PatientPopulation
    /// assigns later.
    /// </summary>
    public CMS137v10Population1Evaluator()
    {
        Name = "Population1";
        AddStratum(Stratum1);
        AddStratum(Stratum2);
    }

    /// <summary>
    /// Enters the population when the birth check passes and a qualifying diagnosis exists. The
    /// check compares birth against the period's low bound with 13 years.
    /// </summary>
    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        var inDemographic = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 13);
        // Keeps encounters inside the period whose code falls in any of the nine encounter value
        // sets. ToList materializes them because the diagnosis filter below scans this list once
        // per diagnosis.
        var validEncounter = patient.EncountersPerformed.Where(enc =>
            enc.During(period) &&
            (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentVisit)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DetoxificationVisit)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalInpatientVisitInitial)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))).ToList();
        // A diagnosis qualifies if it is in the dependence value set, starts during one of those
        // encounters, and passes the 47-day check against the period's low bound. The earliest by
        // EffectiveTime.Low is kept. Example: qualifying diagnoses starting on the 3rd and the
        // 20th of a month yield the one on the 3rd.
        var firstDiagnosis = patient.Diagnosis.Where(d =>
            d.ActivityCode.ValueSets.Contains(Diagnosis_AlcoholDrugDependence)
            && validEncounter.Any(ve => d.StartsDuring(ve) && d.StartsBeforeEnd(period, TemporalUnit.Day, TemporalBound.Low, 47))).OrderBy(x => x.EffectiveTime.Low).FirstOrDefault();
        // A null result means no qualifying diagnosis. The patient then gets no stratum below
        // either.
        var validDiagnosis = firstDiagnosis != null;
        
        if (inDemographic && validDiagnosis)
        {
            // Membership is recorded as 1. If either test fails, nothing is set and the result
            // keeps whatever it already held.
            result.SetPatientPopulation(1);
        }
        // Stratum 1 pairs the 13-year low-bound check with an 18-year check against the period's
        // high bound, passing false as the extra argument. Both strata are tested independently
        // rather than as if/else, so only the birth checks decide whether a patient can fall in
        // both.
        var stratum1 = inDemographic && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 13) && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 18, false);

        // Strata are set only for patients who enter the population.
        if (inDemographic && validDiagnosis && stratum1)
        {
            result.SetStratum(Stratum1);
        }

        // Stratum 2 uses an 18-year check against the period's low bound instead.
        var stratum2 = inDemographic && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18);

        if (inDemographic && validDiagnosis && stratum2)
        {
            result.SetStratum(Stratum2);
        }
    }

    /// <summary>
    /// Excludes the patient for hospice in the period, or for prior treatment-type activity within
    /// 60 days of the same earliest diagnosis used for the population.
    /// </summary>
    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        var validEncounter = patient.EncountersPerformed.Where(enc =>
            enc.During(period) &&
            (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentVisit)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DetoxificationVisit)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalInpatientVisitInitial)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))).ToList();
        // Selected exactly as in PatientPopulation. First() throws InvalidOperationException when
        // no diagnosis qualifies, so this method requires a patient who has one.
        var firstDiagnosis = patient.Diagnosis.Where(d =>
            d.ActivityCode.ValueSets.Contains(Diagnosis_AlcoholDrugDependence)
            && validEncounter.Any(ve => d.StartsDuring(ve) && d.StartsBeforeEnd(period, TemporalUnit.Day, TemporalBound.Low, 47))).OrderBy(x => x.EffectiveTime.Low).First();
        var validIntervention = false;
        if (firstDiagnosis != null)
        {
            // Any one of three alternatives is enough. The first is an intervention in either
            // intervention value set. The second is a listed-type encounter that itself carries a
            // dependence diagnosis. The third is an opiate-antagonist order. Each is passed to
            // StartsBeforeStart with 60 days against the diagnosis's high bound. The encounter
            // here is not restricted to the measurement period.
            validIntervention = patient.InterventionPerformed.Any(d =>
                    (d.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy)
                    || d.ActivityCode.ValueSets.Contains(InterventionPerformed_AlcoholandDrugDependenceTreatment))
                    && d.StartsBeforeStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60))
            || patient.EncountersPerformed.Any(enc =>
                enc.StartsBeforeStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60) &&
                    (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentVisit)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DetoxificationVisit)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalInpatientVisitInitial)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))
                    && enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_AlcoholDrugDependence)))
            || patient.MedicationsOrdered.Any(d =>
                    d.ActivityCode.ValueSets.Contains(MedicationOrder_OpiateAntagonists)
                    && d.StartsBeforeStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60));
        }
        // Hospice excludes on its own, regardless of the intervention test.
        if (patient.HasHospice(period) || validIntervention)
        {
            result.SetDenominatorExclusion(1);
        }
    }

    /// <summary>
    /// Counts the patient when treatment-type activity follows the earliest diagnosis. Each check
    /// uses StartsAfterStart with 14 days against the diagnosis's high bound.
    /// </summary>
    public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        var validEncounter = patient.EncountersPerformed.Where(enc =>
            enc.During(period) &&
            (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentVisit)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DetoxificationVisit)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalInpatientVisitInitial)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))).ToList();
        // Same selection, and the same throw when nothing qualifies, as in DenominatorExclusion.
        var firstDiagnosis = patient.Diagnosis.Where(d =>
            d.ActivityCode.ValueSets.Contains(Diagnosis_AlcoholDrugDependence)
            && validEncounter.Any(ve => d.StartsDuring(ve) && d.StartsBeforeEnd(period, TemporalUnit.Day, TemporalBound.Low, 47))).OrderBy(x => x.EffectiveTime.Low).First();
        var inProcedure = patient.InterventionPerformed.Any(enc =>
            (enc.ActivityCode.ValueSets.Contains(InterventionPerformed_AlcoholandDrugDependenceTreatment)
            || enc.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy))
            && enc.StartsAfterStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 14));
        // Only the telephone and online-assessment value sets count here; the other seven
        // encounter types do not satisfy the numerator.
        var inEncounter = patient.EncountersPerformed.Any(enc =>
            (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)
            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments))
            && enc.StartsAfterStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 14));
        var activeMedication = patient.MedicationsOrdered.Any(enc =>
            enc.ActivityCode.ValueSets.Contains(MedicationOrder_OpiateAntagonists)
            && enc.StartsAfterStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 14));

        // Any one of the three kinds suffices; otherwise the numerator stays unset.
        if (inProcedure || inEncounter || activeMedication)
        {
            result.SetNumerator(1);
        }
    }
}
