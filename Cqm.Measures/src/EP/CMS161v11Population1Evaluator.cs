/*
 * Finds a patient's qualifying major depressive disorder encounters and counts how many include a
 * suicide risk assessment. PatientPopulation filters encounters in the measurement period by an
 * on-encounter diagnosis and seven encounter value sets, drops those that follow another
 * qualifying encounter within 104 days, and stores the rest in result.Encounters under a fixed
 * key. Numerator reads that list back by the same key, so PatientPopulation must store it first.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;
public class CMS161v11Population1Evaluator : LogicEvaluator
{
 
    #region Value Sets
    private const string EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit = "2.16.840.1.113883.3.464.1003.101.12.1010";
    private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    private const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
    private const string EncounterPerformed_PsychVisitDiagnosticEvaluation = "2.16.840.1.113883.3.526.3.1492";
    private const string EncounterPerformed_PsychVisitPsychotherapy = "2.16.840.1.113883.3.526.3.1496";
    private const string EncounterPerformed_Psychoanalysis = "2.16.840.1.113883.3.526.3.1141";
    private const string EncounterPerformed_TelehealthServices = "2.16.840.1.113883.3.464.1003.101.12.1031";
    private const string Diagnosis_MajorDepressiveDisorderActive = "2.16.840.1.113883.3.526.3.1491";

    /// <summary>
    /// Unlike the OIDs above, this is a single code that Numerator compares directly with
    /// ActivityCode.Code, not with ActivityCode.ValueSets.
    /// </summary>
    private const string InterventionPerformed_SuicideRiskAssessmentProcedureSNOMEDCT = "225337009";
    #endregion 

    /// <summary>
    /// PatientPopulation writes the encounter list under this key and Numerator reads it, so both
    /// must use the same string.
    /// </summary>
    private const string NeworRecurrentMajorDepressiveDisorderEncounters = "New or Recurrent Major Depressive Disorder Encounter";


    public CMS161v11Population1Evaluator() : base ()
    {
      this.Name = "Population1";
    }

    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Compares birth with the low bound of the measurement period, using a 17-year offset and
        // the inclusive flag; the result only matters at the final check.
        var ageOver18 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 17, true);

        // The diagnosis must sit on the encounter itself, not in patient.Diagnosis; ToList makes a
        // concrete list so the loop below can remove items from it.
        var newMddEncounterRefs = patient.EncountersPerformed.Where((enc) => (TemporalOps.During(enc, period) && enc.Diagnosis.Any((dia) => dia.ActivityCode.ValueSets.Contains(Diagnosis_MajorDepressiveDisorderActive))) && 
                ( enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) 
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisitDiagnosticEvaluation)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisitPsychotherapy)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_Psychoanalysis)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelehealthServices)
                )
             ).ToList();

        // Repeats the qualifying filter, then keeps encounters that start within 104 days after
        // another qualifying encounter with a different SourceId ends; those are dropped from the list
        // below.
        var remove = patient.EncountersPerformed.Where((enc) => (TemporalOps.During(enc, period) && enc.Diagnosis.Any((dia) => dia.ActivityCode.ValueSets.Contains(Diagnosis_MajorDepressiveDisorderActive))) &&
                (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisitDiagnosticEvaluation)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisitPsychotherapy)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_Psychoanalysis)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelehealthServices)
                ) && newMddEncounterRefs.Any(ny => (ny.SourceId != enc.SourceId) &&  TemporalOps.EndsBeforeStart(ny, enc, TemporalUnit.Day, TemporalBound.High, 104, true)) 
             ).ToList();

            // Remove the encounters that follow an earlier one within 104 days
        if (remove.Count > 0)
        {
            // The remove list was built against the full, unedited list, so removals chain: if B
            // is flagged because of A and C because of B, both B and C go, leaving only A.
            foreach (var enc in remove)
            {
                newMddEncounterRefs.Remove(enc);
            }        
        }

        // Both conditions are required; otherwise no list is stored and no population count is
        // set.
        if (ageOver18 && newMddEncounterRefs.Count > 0)
        {
            result.Encounters.Add(NeworRecurrentMajorDepressiveDisorderEncounters, newMddEncounterRefs);
            // The population is the number of surviving encounters: with three qualifying
            // encounters and one removed, the patient contributes 2.
            result.SetPatientPopulation((uint)result.Encounters[NeworRecurrentMajorDepressiveDisorderEncounters].Count);
        }
    }

    public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Keeps each stored encounter during which at least one intervention with the suicide risk
        // code occurred; several such interventions in one encounter still count it once.
        var mddEncounters = result.Encounters[NeworRecurrentMajorDepressiveDisorderEncounters].Where((res) => patient.InterventionPerformed.Any((ip) => ip.ActivityCode.Code == InterventionPerformed_SuicideRiskAssessmentProcedureSNOMEDCT && TemporalOps.During(ip, res))).ToList();
        // If no encounter matches, SetNumerator is never called.
        if (mddEncounters.Count > 0)
        {
            result.SetNumerator((uint)mddEncounters.Count);
        }
    }
}
