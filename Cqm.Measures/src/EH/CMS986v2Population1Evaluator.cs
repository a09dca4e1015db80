/*
 * Supplies the first CMS986v2 population. PatientPopulation picks the patient's qualifying
 * inpatient encounters and stores them in the LogicResult under the shared key. MeasureObservation
 * then scores that stored list with CMS986v2Logic.MeasureObservation1, the malnutrition risk
 * screening check. MeasureObservation relies on the stored list, so it has to be called after
 * PatientPopulation.
 */
using System.Collections.Generic;
using Cqm.Models.Core;
using Cqm.Measures;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EH;

public class CMS986v2Population1Evaluator : LogicEvaluator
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
    /// Must match the key in CMS986v2Logic, which reads the list stored here.
    /// </summary>
    const string GlobalMalnutritionEncounter = "Global Malnutrition Encounter";

    /// <summary>
    /// Names this population and combines its observations with Sum.
    /// </summary>
    public CMS986v2Population1Evaluator() {
        Name = "Population1";
        Operator = MeasureObservationOp.Sum;
    }

    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result) {
        // Keeps encounters that fall during the period, pass LengthOfStay(1, High, true), carry an
        // inpatient code and pass the 65-year birth-to-start check. The query is deferred, so each
        // Count() and ToList() below runs the filter again.
        var set = from enc in patient.EncountersPerformed
		where enc.During(period)
		&& enc.LengthOfStay(1, TemporalBound.High, true)
		&& enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient)
		&& patient.Birth.StartsBeforeStart(enc,TemporalUnit.Year,TemporalBound.Low,65,true)
        select enc;
        // With no qualifying encounter, nothing is stored and neither population is set.
        if (set.Count() > 0) {
            result.Encounters.Add(GlobalMalnutritionEncounter, set.ToList());
            // Both populations get the encounter count. Three qualifying stays give 3 for each,
            // yet the observation below still gives a single 0 or 1.
            result.SetPatientPopulation((uint)set.Count());
            result.SetMeasurePopulation((uint)set.Count());
        }
    }

    public override void MeasureObservation(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result) {
        // Wraps the single 0 or 1 from MeasureObservation1 in a one-element list.
        result.SetMeasureObservationResult(new List<float>(){  CMS986v2Logic.MeasureObservation1(subject,patient,period,result) });
    }
}
