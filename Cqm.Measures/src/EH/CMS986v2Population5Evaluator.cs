/*
 * Supplies the fifth CMS986v2 population. It uses the same inpatient encounter selection as the
 * others, but combines observations with Count instead of Sum. Its observation does not test any
 * clinical events. It gives 1 when the list stored under the shared key has at least one
 * encounter. PatientPopulation has to run first so that list exists.
 */
using System.Collections.Generic;
using Cqm.Models.Core;
using Cqm.Measures;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EH;

public class CMS986v2Population5Evaluator : LogicEvaluator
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
    /// MeasureObservation below reads the stored list back with this key, as CMS986v2Logic does.
    /// </summary>
    const string GlobalMalnutritionEncounter = "Global Malnutrition Encounter";

    public CMS986v2Population5Evaluator() {
        Name = "Population5";
        // This population is the only one shown that uses Count; the others use Sum.
        Operator = MeasureObservationOp.Count;
    }

    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result) {
        // Keeps encounters that fall during the period, pass LengthOfStay(1, High, true), carry
        // the inpatient code and pass the 65-year check between birth and encounter start. The
        // deferred query is re-run by each Count() and by ToList().
        var set = from enc in patient.EncountersPerformed
		where enc.During(period)
		&& enc.LengthOfStay(1, TemporalBound.High, true)
		&& enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient)
		&& patient.Birth.StartsBeforeStart(enc,TemporalUnit.Year,TemporalBound.Low,65,true)
        select enc;
        // If nothing qualifies, the shared key is not stored and the populations stay unset.
        if (set.Count() > 0) {
            result.Encounters.Add(GlobalMalnutritionEncounter, set.ToList());
            // Both populations are set to the number of qualifying encounters.
            result.SetPatientPopulation((uint)set.Count());
            result.SetMeasurePopulation((uint)set.Count());
        }
    }

    public override void MeasureObservation(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result) {        
        CMS986v2Logic.MeasureObservation1(subject,patient,period,result);
CMS986v2Logic.MeasureObservation2(subject,patient,period,result);
CMS986v2Logic.MeasureObservation3(subject,patient,period,result);
CMS986v2Logic.MeasureObservation4(subject,patient,period,result);
        // Reads back the list that PatientPopulation stored for this patient.
        var encounter = result.Encounters[GlobalMalnutritionEncounter];

        // PatientPopulation stores the list only when it has at least one encounter. So a list
        // stored there and left unchanged always scores 1 here, for example 1 for three stays.
        result.SetMeasureObservationResult(new List<float>(){  encounter.Count > 0 ? 1 : 0 });
    }
}
