/*
 * Evaluates one patient against this diabetic eye exam measure for one measurement period.
 * PatientPopulation requires a diabetes diagnosis overlapping the period, an age range and a
 * qualifying encounter during the period. DenominatorExclusion relies entirely on shared patient
 * helpers. Numerator picks the exam window by whether diabetic retinopathy is recorded in the
 * period, and each override writes to the LogicResult only when its condition holds.
 */
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP;

public class CMS131v12Population1Evaluator : LogicEvaluator
{
    // Value Sets

    const string Diagnosis_Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001"; // Diagnosis: Diabetes
    /// <summary>
    /// Used only in Numerator, to choose between the in-period exam window and the extended one.
    /// </summary>
    const string Diagnosis_DiabeticRetinopathy = "2.16.840.1.113883.3.526.3.327"; // Diagnosis: Diabetic Retinopathy
    const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240"; // Encounter, Performed: Annual Wellness Visit
    const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016"; // Encounter, Performed: Home Healthcare Services
    const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001"; // Encounter, Performed: Office Visit
    const string EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1025"; // Encounter, Performed: Preventive Care Services - Established Office Visit, 18 and Up
    const string EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1023"; // Encounter, Performed: Preventive Care Services-Initial Office Visit, 18 and Up
    const string EncounterPerformed_OphthalmologicalServices = "2.16.840.1.113883.3.526.3.1285"; // Encounter, Performed: Ophthalmological Services
    const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089"; // Encounter, Performed: Online Assessments
    const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080"; // Encounter, Performed: Telephone Visits
    const string PhysicalExam_RetinalorDilatedEyeExam = "2.16.840.1.113883.3.464.1003.115.12.1088"; // Physical Exam, Performed: Retinal or Dilated Eye Exam

    public CMS131v12Population1Evaluator()
    {
        Name = "Population1";
    }

    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient,
        MeasurementPeriod period, LogicResult result)
    {
        // The diabetes overlap is tested before age and encounters, so patients without it skip
        // the other scans. Age uses an 18-year offset from the period end (Low) and a 75-year
        // offset from the period start (High). Eight encounter value sets qualify, including
        // ophthalmological services, which the CMS127 and CMS130 logic do not list.
        bool measureBooleanExpression = patient.Diagnosis.Any(pa =>
                                            pa.ActivityCode.ValueSets.Contains(Diagnosis_Diabetes) &&
                                            pa.Overlaps(period))
                                        && patient.Birth.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.Low,
                                            18,
                                            true)
                                        && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year,
                                            TemporalBound.High, 75, false)
                                        && patient.EncountersPerformed.Any(enc => enc.During(period) && (
                                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                                            enc.ActivityCode.ValueSets.Contains(
                                                EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up) ||
                                            enc.ActivityCode.ValueSets.Contains(
                                                EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up) ||
                                            enc.ActivityCode.ValueSets.Contains(
                                                EncounterPerformed_HomeHealthcareServices) ||
                                            enc.ActivityCode.ValueSets.Contains(
                                                EncounterPerformed_AnnualWellnessVisit) ||
                                            enc.ActivityCode.ValueSets.Contains(
                                                EncounterPerformed_OphthalmologicalServices) ||
                                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                                            enc.ActivityCode.ValueSets.Contains(
                                                EncounterPerformed_TelephoneVisits))); // eCQM Code Mapping

        if (measureBooleanExpression) result.SetPatientPopulation(1);
    }

    public override void DenominatorExclusion(MeasureSubject subject,
        PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Any one of four helpers suffices; unlike CMS130 there is no exclusion based on this
        // measure's own diagnoses or procedures.
        if (patient.HasHospice(period)
            || patient.AIFrailLTCFIsAge66OlderLivingLongTermNursingHome(period)
            || patient.AIFrailLTCFIsAge66OlderWithAdvancedIllnessAndFrailty(period)
            || patient.PalliativeCareInPeriod(period)) result.SetDenominatorExclusion(1);
    }

    public override void Numerator(MeasureSubject subject, PatientRoot patient,
        MeasurementPeriod period, LogicResult result)
    {
        // && binds tighter than ||, so this reads (retinopathy and an exam during the period) or
        // (no retinopathy and an exam during the period or the year before it). The retinopathy
        // scan runs twice, once negated. Example: a patient whose only exam is in the prior year
        // passes without retinopathy but fails with it.
        bool measureBooleanExpression =
            patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_DiabeticRetinopathy) && d.Overlaps(period))
            && patient.PhysicalExamsPerformed.Any(pep =>
                pep.ActivityCode.ValueSets.Contains(PhysicalExam_RetinalorDilatedEyeExam) && pep.During(period))
            || !patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_DiabeticRetinopathy) && d.Overlaps(period))
            && patient.PhysicalExamsPerformed.Any(pef =>
            {
                // The window is built again for each candidate exam inside the lambda. Its low
                // bound is one year before the period start and its high bound is the period end,
                // so a one-year period gives a two-year window.
                EventRef priorYear = new EventRef
                {
                    EffectiveTime = new DateRangeRef
                    {
                        Low = period.EffectiveTime.Low.AddYears(-1),
                        High = period.EffectiveTime.High
                    }
                }; // measurement period or the year prior

                return pef.ActivityCode.ValueSets.Contains(
                    PhysicalExam_RetinalorDilatedEyeExam) // Physical Exam, Performed: Retinal or Dilated Eye Exam
                       && pef.During(priorYear);
            });

        if (measureBooleanExpression) result.SetNumerator(1);
    }
}
