using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP;

/// <summary>
///     CMS177v10 Population1
/// </summary>
public class CMS177v10Population1Evaluator : LogicEvaluator
{
    // CMS CQL value sets.
    private const string EncounterPerformed_GroupPsychotherapy =
        "2.16.840.1.113883.3.526.3.1187";

    private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    private const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
    private const string EncounterPerformed_PsychVisitDiagnosticEvaluation = "2.16.840.1.113883.3.526.3.1492";
    private const string EncounterPerformed_PsychVisitFamilyPsychotherapy = "2.16.840.1.113883.3.526.3.1018";
    private const string EncounterPerformed_PsychVisitPsychotherapy = "2.16.840.1.113883.3.526.3.1496";
    private const string EncounterPerformed_Psychoanalysis = "2.16.840.1.113883.3.526.3.1141";
    private const string EncounterPerformed_TelehealthServices = "2.16.840.1.113883.3.464.1003.101.12.1031";

    private const string InterventionPerformed_SuicideRiskAssessmentSNOMEDCT =
        "225337009"; // USER SUPPLIED SNOMED-CT CODE

    // CUSTOM value sets.
    private const string Diagnosis_MajorDepressiveDisorderActive =
        "2.16.840.1.113883.3.526.3.1491";

    private const string MDDEncounters = "Major Depressive Disorder Encounter";

    public CMS177v10Population1Evaluator()
    {
        Name = "Population1";
    }

    /// <summary>
    ///     Population criteria 1.
    /// </summary>
    /// <param name="subject">The subject against which to evaluate the Population.</param>
    /// <param name="calculation">The calculation to use when processing results</param>
    /// <param name="patient">The patient against which to evaluate the Population.</param>
    /// <param name="period">The period against which to evaluate the Population.</param>
    /// <param name="result">The result object to update with the evaluation.</param>
    public override void PatientPopulation(
        MeasureSubject subject,
        MeasureScoring calculation,
        PatientRoot patient,
        MeasurementPeriod period,
        LogicResult result
    )
    {
        //Initial Population 1 =  An outpatient encounter during the measurement period with a diagnosis of Major Depressive Disorder
        //(active), and the patient is 6-17 years of age as of the start of the measurement period.

        var hasProvidedAgeafter6Before17 =
            patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 6, true)
            &&
            patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 17, false);

        // Every qualifying encounter is kept, not just the first, because the population and
        // numerator count encounters rather than patients.
        var initalPop1 = patient.EncountersPerformed.Where(enc =>
                enc.During(period) &&
                enc.Diagnosis.Any(dia =>
                    dia.ActivityCode.ValueSets.Contains(Diagnosis_MajorDepressiveDisorderActive)) &&
                (
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisitDiagnosticEvaluation) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisitFamilyPsychotherapy) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisitPsychotherapy) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_Psychoanalysis) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_GroupPsychotherapy) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelehealthServices)
                )
            )
            .ToList();


        // When no encounter qualifies, the MDDEncounters entry is never added, so Numerator
        // depends on PatientPopulation having stored it first.
        if (hasProvidedAgeafter6Before17 && initalPop1.Count > 0)
        {
            // Stores the encounter list under MDDEncounters for Numerator to read back from the
            // same result.
            result.Encounters.Add(MDDEncounters, initalPop1);
            // The population is the number of qualifying encounters, e.g. three MDD visits give 3.
            result.SetPatientPopulation((uint)initalPop1.Count());
        }
    }

    /// <summary>
    ///     Determines if the patient has met numerator criteria.
    /// </summary>
    /// <param name="subject">The subject to evaluate.</param>
    /// <param name="patient">The patient to evaluate.</param>
    /// <param name="period">The measurement period to evaluate.</param>
    /// <param name="result">This evaluator's result.</param>
    public override void Numerator(
        MeasureSubject subject,
        PatientRoot patient,
        MeasurementPeriod period,
        LogicResult result
    )
    {
        // An encounter counts once if any intervention with the suicide risk code lies within it,
        // however many such interventions there are.
        var hasInterventionCodeInEncounters = result.Encounters[MDDEncounters].Where(enc =>
            patient.InterventionPerformed.Any(ip =>
                ip.ActivityCode.Code == InterventionPerformed_SuicideRiskAssessmentSNOMEDCT &&
                ip.During(enc))
        ).ToList();

        // The numerator is a count of encounters with an assessment, so it never exceeds the
        // population count set above.
        if (hasInterventionCodeInEncounters != null && hasInterventionCodeInEncounters.Count() > 0)
        {
            result.SetNumerator((uint)hasInterventionCodeInEncounters.Count());
        }
    }
}
