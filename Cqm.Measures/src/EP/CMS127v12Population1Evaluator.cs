/*
 * Decides, for one patient and one measurement period, whether the patient is in the initial
 * population, is excluded from the denominator, or meets the numerator of this pneumococcal
 * vaccine measure. Each override reads the patient's birth, encounters, immunizations or
 * procedures and tests them against the period with the date helpers from Cqm.Measures.Utils. A
 * hit is recorded by setting a count of 1 on the shared LogicResult. The three overrides are
 * independent: none reads what another wrote, and a false condition writes nothing rather than 0.
 */
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EP;

public class CMS127v12Population1Evaluator : LogicEvaluator
{
    // Valuesets

    const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240"; //Encounter, Performed: Annual Wellness Visit
    const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016"; //Encounter, Performed: Home Healthcare Services
    const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001"; //Encounter, Performed: Office Visit
    const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18Up = "2.16.840.1.113883.3.464.1003.101.12.1025"; //Encounter, Performed: Preventive Care Services - Established Office Visit, 18 and Up
    const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18Up = "2.16.840.1.113883.3.464.1003.101.12.1023"; //Encounter, Performed: Preventive Care Services-Initial Office Visit, 18 and Up
    const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014"; //Encounter, Performed: Care Services in Long-Term Residential Facility
    const string EncounterPerformed_DischargeServicesNursingFacility = "2.16.840.1.113883.3.464.1003.101.11.1065"; //Encounter, Performed: Discharge Services - Nursing Facility
    const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012"; //Encounter, Performed: Nursing Facility Visit
    const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089"; //Encounter, Performed: Online Assessments
    const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080"; //Encounter, Performed: Telephone Visits
    /// <summary>
    /// Unlike every other constant here, this one is compared with the encounter's own Code, not
    /// looked up in its ValueSets, so it matches one exact code string rather than a value set.
    /// </summary>
    const string EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient = "99211";
    /// <summary>
    /// The numerator accepts either this immunization value set or the procedure value set below,
    /// so a vaccine recorded either way counts.
    /// </summary>
    const string ImmunizationAdministered_AdultPneumococcalVaccine = "2.16.840.1.113883.3.464.1003.1161"; //Immunization, Administered: Adult Pneumococcal Vaccine
    const string ProcedurePerformed_AdultPneumococcalVaccineAdministered = "2.16.840.1.113883.3.464.1003.1162"; //Procedure, Performed: Adult Pneumococcal Vaccine Administered

    public CMS127v12Population1Evaluator()
    {
        // Label reported with this logic's results within its measure.
        Name = "Population1";
    }

    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation,
        PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // The birth test comes first, so the encounter scan is skipped for patients who fail it.
        // An encounter counts only if it falls during the period and its code is in one of ten
        // value sets or equals the single code constant. One such encounter is enough, and a
        // patient with no encounters never enters the population.
        bool measureBooleanExpression = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low,
                                            66,
                                            true)
                                        && patient.EncountersPerformed.Any(enc => enc.During(period) && (
                                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                                            enc.ActivityCode.ValueSets.Contains(
                                                EncounterPerformed_HomeHealthcareServices) ||
                                            enc.ActivityCode.ValueSets.Contains(
                                                EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18Up) ||
                                            enc.ActivityCode.ValueSets.Contains(
                                                EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18Up) ||
                                            enc.ActivityCode.ValueSets.Contains(
                                                EncounterPerformed_AnnualWellnessVisit) ||
                                            enc.ActivityCode.ValueSets.Contains(
                                                EncounterPerformed_DischargeServicesNursingFacility) ||
                                            enc.ActivityCode.ValueSets.Contains(
                                                EncounterPerformed_NursingFacilityVisit) ||
                                            enc.ActivityCode.ValueSets.Contains(
                                                EncounterPerformed_CareServicesinLongTermResidentialFacility) ||
                                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits) ||
                                            enc.ActivityCode.Code ==
                                            EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient)); // eCQM Code Mapping

        // Only a true expression writes to the result; false leaves it untouched.
        if (measureBooleanExpression) result.SetPatientPopulation(1);
    }

    public override void DenominatorExclusion(MeasureSubject subject,
        PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Hospice within the period is the only exclusion this measure applies.
        if (patient.HasHospice(period)) result.SetDenominatorExclusion(1);
    }

    public override void Numerator(MeasureSubject subject,
        PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // A vaccine counts if it starts before the period end (offset 0 minutes) or concurrently
        // with the period, and no earlier limit is given here. Either an immunization record or a
        // procedure record suffices, each checked against its own value set, and the procedure
        // list is scanned only if no immunization matched.
        bool measureBooleanExpression = patient.ImmunizationAdministered.Any(rca =>
                                            (rca.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0) ||
                                             rca.StartsConcurrent(period)) &&
                                            rca.ActivityCode.ValueSets.Contains(
                                                ImmunizationAdministered_AdultPneumococcalVaccine))
                                        || patient.ProceduresPerformed.Any(pro =>
                                            (pro.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0) ||
                                             pro.StartsConcurrent(period)) &&
                                            pro.ActivityCode.ValueSets.Contains(
                                                ProcedurePerformed_AdultPneumococcalVaccineAdministered)); // eCQM Code Mapping

        // The numerator applies its own birth test with a 60-year offset, separate from the
        // population check, so SetNumerator is called only when both this test and a vaccine match
        // hold.
        if (patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 60, true) &&
            measureBooleanExpression) result.SetNumerator(1);
    }
}
