/*
 * Holds the observation rules that the CMS986v2 population evaluators share. Each public method
 * reads the encounter list that a population evaluator's PatientPopulation stored in the
 * LogicResult under the "Global Malnutrition Encounter" key, so that method must run first. Each
 * returns 1 if at least one stored encounter has matching events that start inside its
 * HospitalizationWithObservation interval, and 0 otherwise. Events are matched by comparing OID
 * strings against the ValueSets of their activity code or result code.
 */
using Cqm.Models.Core;
using Cqm.Measures;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EH;


public static class CMS986v2Logic
{
    const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
    const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
    const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
    const string Diagnosis_MalnutritionDiagnosis = "2.16.840.1.113762.1.4.1095.55";
    const string AssessmentPerformed_MalnutritionRiskScreening = "2.16.840.1.113762.1.4.1095.92";
    const string AssessmentPerformed_NutritionAssessment = "2.16.840.1.113762.1.4.1095.21";
    const string Status_NutritionAssessment_ModeratelyMalnourished = "2.16.840.1.113762.1.4.1095.44";
    const string Status_NutritionAssessment_NotMildlyMalnourished = "2.16.840.1.113762.1.4.1095.48";
    const string Status_NutritionAssessment_SeverelyMalnourished = "2.16.840.1.113762.1.4.1095.42";
    const string InterventionOrder_HospitalDietitianReferral = "2.16.840.1.113762.1.4.1095.91";
    const string InterventionPerformed_NutritionCarePlan = "2.16.840.1.113762.1.4.1095.93";
    const string Result_MalnutritionScreeningAtRisk = "2.16.840.1.113762.1.4.1095.38";
    const string Result_MalnutritionScreeningNotAtRisk = "2.16.840.1.113762.1.4.1095.34";
    /// <summary>
    /// This key must equal the string the population evaluators use when they add their encounter
    /// list to result.Encounters, because every method below indexes by it.
    /// </summary>
    const string GlobalMalnutritionEncounter = "Global Malnutrition Encounter";
    /// <summary>
    /// Returns 1 when any stored encounter has a malnutrition risk screening that starts within its
    /// hospitalization interval and has a coded result in the at-risk or not-at-risk value set. The
    /// Result and Result.Code null checks come before the ValueSets lookups, so a screening without
    /// a coded result is skipped rather than dereferenced. The answer is per patient: with three
    /// encounters and a matching screening in only one, the result is still 1.
    /// </summary>
    public static float MeasureObservation1(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result) {
        return result.Encounters[GlobalMalnutritionEncounter].Any(enc => patient.AssessmentPerformed.Any(ap => ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_MalnutritionRiskScreening) && ap.StartsDuring(patient.HospitalizationWithObservation(enc)) && ap.Result != null && ap.Result.Code != null && (ap.Result.Code.ValueSets.Contains(Result_MalnutritionScreeningAtRisk) || ap.Result.Code.ValueSets.Contains(Result_MalnutritionScreeningNotAtRisk)))) ? 1 : 0;
    }
    /// <summary>
    /// Works like MeasureObservation1, but checks for a nutrition assessment. The result code may
    /// be in any of three status value sets (moderately, not mildly or severely malnourished), and
    /// an assessment in none of them does not count.
    /// </summary>
    public static float MeasureObservation2(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result) {
        return result.Encounters[GlobalMalnutritionEncounter].Any(enc => patient.AssessmentPerformed.Any(ap => ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_NutritionAssessment) && ap.StartsDuring(patient.HospitalizationWithObservation(enc)) && ap.Result != null && ap.Result.Code != null && (ap.Result.Code.ValueSets.Contains(Status_NutritionAssessment_ModeratelyMalnourished) || ap.Result.Code.ValueSets.Contains(Status_NutritionAssessment_NotMildlyMalnourished) || ap.Result.Code.ValueSets.Contains(Status_NutritionAssessment_SeverelyMalnourished)))) ? 1 : 0;
    }
    /// <summary>
    /// Needs two events in the same encounter's hospitalization interval: a malnutrition diagnosis
    /// and a nutrition assessment rated moderately or severely malnourished. The not-mildly status
    /// is not accepted here. A diagnosis in one encounter and an assessment in another give 0.
    /// </summary>
    public static float MeasureObservation3(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result) {
        return result.Encounters[GlobalMalnutritionEncounter].Any(enc => patient.Diagnosis.Any(dg => dg.StartsDuring(patient.HospitalizationWithObservation(enc)) && dg.ActivityCode.ValueSets.Contains(Diagnosis_MalnutritionDiagnosis))&& patient.AssessmentPerformed.Any(ap => ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_NutritionAssessment) && ap.StartsDuring(patient.HospitalizationWithObservation(enc)) && ap.Result != null && ap.Result.Code != null && (ap.Result.Code.ValueSets.Contains(Status_NutritionAssessment_ModeratelyMalnourished) || ap.Result.Code.ValueSets.Contains(Status_NutritionAssessment_SeverelyMalnourished)))) ? 1 : 0;
    }
    /// <summary>
    /// Same pairing as MeasureObservation3, with a performed nutrition care plan in place of the
    /// diagnosis. Both events must start within the same encounter's interval.
    /// </summary>
    public static float MeasureObservation4(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result) {
        return result.Encounters[GlobalMalnutritionEncounter].Any(enc => patient.InterventionPerformed.Any(dg => dg.StartsDuring(patient.HospitalizationWithObservation(enc)) && dg.ActivityCode.ValueSets.Contains(InterventionPerformed_NutritionCarePlan))&& patient.AssessmentPerformed.Any(ap => ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_NutritionAssessment) && ap.StartsDuring(patient.HospitalizationWithObservation(enc)) && ap.Result != null && ap.Result.Code != null && (ap.Result.Code.ValueSets.Contains(Status_NutritionAssessment_ModeratelyMalnourished) || ap.Result.Code.ValueSets.Contains(Status_NutritionAssessment_SeverelyMalnourished)))) ? 1 : 0;
    }
}
