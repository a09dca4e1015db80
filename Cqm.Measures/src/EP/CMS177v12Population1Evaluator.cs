using Cqm.Models.Core;
using Cqm.Measures.Utils;
using System.Linq;

namespace Cqm.Measures.EP;

public class CMS177v12Population1Evaluator : LogicEvaluator
{    
    // Start Value Sets 
    private const string EncounterPerformed_GroupPsychotherapy = """2.16.840.1.113883.3.526.3.1187""";
    private const string EncounterPerformed_OfficeVisit = """2.16.840.1.113883.3.464.1003.101.12.1001""";
    private const string EncounterPerformed_OutpatientConsultation = """2.16.840.1.113883.3.464.1003.101.12.1008""";
    private const string EncounterPerformed_PsychVisitDiagnosticEvaluation = """2.16.840.1.113883.3.526.3.1492""";
    private const string EncounterPerformed_PsychVisitFamilyPsychotherapy = """2.16.840.1.113883.3.526.3.1018""";
    private const string EncounterPerformed_PsychVisitPsychotherapy = """2.16.840.1.113883.3.526.3.1496""";
    private const string EncounterPerformed_Psychoanalysis = """2.16.840.1.113883.3.526.3.1141""";
    private const string EncounterPerformed_TelehealthServices = """2.16.840.1.113883.3.464.1003.101.12.1031""";
    /// <summary>
    /// This is a single code, not a value set OID. Numerator compares it with ActivityCode.Code
    /// instead of ValueSets.
    /// </summary>
    private const string InterventionPerformed_SuicideRiskAssessmentSNOMEDCT = """225337009""";
    private const string Diagnosis_MajorDepressiveDisorderActive = """2.16.840.1.113883.3.526.3.1491""";
    // End Value Sets
    
    #region Result Name Constants
    private const string MDDEncounters = "Major Depressive Disorder Encounter";
    #endregion
    /// <summary>
    /// Name is the population label this logic is registered under.
    /// </summary>
    public CMS177v12Population1Evaluator() { Name = "Population1"; }
    
    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, 
        MeasurementPeriod period, LogicResult result)
    {
        // Age gate from birth against the period start: at least 6 (inclusive flag) and at most 17
        // years. Visits are looked at only for patients inside this range.
        if (
        //define "Initial Population": 
        // exists (["Encounter, Performed": "Office Visit"]
        // UNION ["Encounter, Performed": "Outpatient Consultation"]
        // UNION ["Encounter, Performed": "Psych Visit - Diagnostic Evaluation"]
        // UNION ["Encounter, Performed": "Psych Visit - Family Psychotherapy"]
        // UNION ["Encounter, Performed": "Psych Visit - Psychotherapy"]
        // UNION ["Encounter, Performed": "Psychoanalysis"]
        // UNION ["Encounter, Performed": "Group Psychotherapy"]
        // UNION ["Encounter, Performed": "Telehealth Services"]) MDDEncounters
        // where MDDEncounters during "Measurement Period"
        // and exists(MDDEncounters.diagnoses Diagnosis
        //     where Diagnosis.code in "Major Depressive Disorder (MDD)") 
        // and patient starts during "Measurement Period"   
        //     and AgeInYearsAt(start of "Measurement Period") >= 6 
        //     and AgeInYearsAt(start of "Measurement Period") <= 17
        TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 6, true)
        && TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 17)
        )
        {
            // A visit qualifies only if it lies within the period, carries at least one diagnosis
            // in the MDD value set and has a type in one of the eight encounter value sets.
            var mddenc = patient.EncountersPerformed.Where(enc => 
                TemporalOps.During(enc, period) && 
                enc.Diagnosis.Any(dia => dia.ActivityCode.ValueSets.Contains(Diagnosis_MajorDepressiveDisorderActive)) && 
                (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
                || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation)
                || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisitDiagnosticEvaluation)
                || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisitFamilyPsychotherapy)
                || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisitPsychotherapy)
                || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_Psychoanalysis)
                || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_GroupPsychotherapy)
                || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelehealthServices))).ToList();
            // With no qualifying visit, no MDDEncounters entry is stored and the population stays
            // unset. Numerator indexes result.Encounters by that key, so it only works after a
            // non-zero population.
            if (mddenc != null && mddenc.Count > 0)
            {
                result.Encounters.Add(MDDEncounters, mddenc);
                // The population counts visits, not patients: a patient with three qualifying
                // visits contributes 3.
                result.SetPatientPopulation((uint)mddenc.Count());
            }
        }
    }
    
    public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // define "Numerator":
        // "Initial Population" MDDEncounters 
        //     with [Intervention, Performed: "Suicide risk assessment"] ipr
        //         such that ipr during MDDEncounters
        var intperfsuicider = result.Encounters[MDDEncounters].Where(enc =>
            patient.InterventionPerformed.Any(ip => 
                ip.ActivityCode.Code == InterventionPerformed_SuicideRiskAssessmentSNOMEDCT && 
                TemporalOps.During(ip, enc)));
        // Count() enumerates the deferred query again, so the filter runs twice. With no matching
        // visits the numerator is never set.
        if (intperfsuicider != null && intperfsuicider.Count() > 0 )
        {
            result.SetNumerator((uint)intperfsuicider.Count());
        }
    }
}
