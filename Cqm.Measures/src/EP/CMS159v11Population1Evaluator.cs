using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;
/// <summary>
/// Population logic for depression remission: an index PHQ-9 above 9, two age strata, exclusions
/// judged up to the end of the follow-up window, and a numerator on the last follow-up score.
/// </summary>
public class CMS159v11Population1Evaluator : LogicEvaluator
{
    #region Value Sets
    private const string Diagnosis_BipolarDisorder = "2.16.840.1.113883.3.67.1.101.1.128";
    private const string Diagnosis_Dysthymia = "2.16.840.1.113883.3.67.1.101.1.254";
    private const string Diagnosis_MajorDepressionIncludingRemission = "2.16.840.1.113883.3.67.1.101.3.2444";
    private const string Diagnosis_PersonalityDisorder = "2.16.840.1.113883.3.67.1.101.1.246";
    private const string Diagnosis_PervasiveDevelopmentalDisorder = "2.16.840.1.113883.3.464.1003.105.12.1152";
    private const string Diagnosis_SchizophreniaorPsychoticDisorder = "2.16.840.1.113883.3.464.1003.105.12.1104";
    private const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
    private const string EncounterPerformed_ContactorOfficeVisit = "2.16.840.1.113762.1.4.1080.5";
    private const string AssessmentPerformed_PHQ9_PHQ_9MTools = "2.16.840.1.113883.3.67.1.101.1.263";
    #endregion
    /// <summary>
    /// Key under which the index assessment is stored in the result; the exclusion and numerator
    /// steps read it back, so PatientPopulation must run first and add it.
    /// </summary>
    private const string FirstIndexAssessment = "FirstIndexAssessment";
    public const string Stratum1 = "Stratum 1";
    public const string Stratum2 = "Stratum 2";
    public CMS159v11Population1Evaluator() : base ()
    {
      this.Name = "Population1";

        AddStratum(Stratum1);
        AddStratum(Stratum2);

    }

    // Initial Population: patients with an index PHQ-9 score greater than 9 taken during an encounter that overlaps a depression diagnosis.
    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
      // Date Range Parameters
        var DenominatorIdentificationPeriod = new EventRef() { EffectiveTime = new DateRangeRef() { Low = period.EffectiveTime.Low.AddMonths(-14), High = period.EffectiveTime.Low.AddMonths(-2) } };

        // Depression Diagnosis
        var Depression = patient.Diagnosis.Where((diag) =>
        diag.ActivityCode.ValueSets.Contains(Diagnosis_MajorDepressionIncludingRemission) 
        || diag.ActivityCode.ValueSets.Contains(Diagnosis_Dysthymia)).ToList();


        // Depression Encounter
        var DepressionEncounter =
            patient.EncountersPerformed.Where((enc) =>

            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_ContactorOfficeVisit)
            && Depression.Any(dep => TemporalOps.Overlaps(enc, dep))
                && TemporalOps.EndsDuring(enc, DenominatorIdentificationPeriod))
            .ToList();


        // Index assessment is the earliest qualifying PHQ-9 by start time; text results and empty
        // values are skipped before parsing, and a score of exactly 9 does not qualify.
        var indexAssessment = patient.AssessmentPerformed.Where((ap) =>
            ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_PHQ9_PHQ_9MTools)
             && DepressionEncounter.Any(de => TemporalOps.StartsDuring(ap, de)) 
             && ap.Result != null && !ap.Result.IsTypeST && !string.IsNullOrEmpty(ap.Result.Value) && ap.Result.Value.ToDouble() > 9)
            .OrderBy(o => o.EffectiveTime.Low).FirstOrDefault();
            


        // No index assessment: the patient is not in the initial population.
        if (indexAssessment == null) return;

        // Initial Population when the patient was at least 12 years old at the index assessment.
        if (TemporalOps.StartsBeforeStart(patient.Birth, indexAssessment, TemporalUnit.Year, TemporalBound.Low, 12, true))
        {
                // The index assessment is stored only when the age test passes, so later steps
                // reading this key assume the patient is in the initial population.
                result.Results.Add(FirstIndexAssessment, new List<ResultActivityRef>() { indexAssessment });
                result.SetPatientPopulation(1);
        }


        // Stratifications 
        // Stratification Number 1
        /*
        This stratification applies to patients ages 12-17 years at the Index Depression Screening Date.
        */
 
              var Step5Stratum1_OR1 = TemporalOps.StartsBeforeStart(patient.Birth, indexAssessment, TemporalUnit.Year, TemporalBound.Low, 12, true)
            && TemporalOps.StartsBeforeStart(patient.Birth, indexAssessment,TemporalUnit.Year, TemporalBound.High, 18, false);
            

        // Stratum 1 covers ages 12 through 17 at the index assessment: at least 12 and not yet 18.
        if (Step5Stratum1_OR1)
        {
            result.SetStratum(Stratum1);
        }


        // Stratification Number 2
        /*
        This stratification applies to patients ages 18 years and older at the Index Depression Screening Date.
         */

        var Step5Stratum2_OR1 = TemporalOps.StartsBeforeStart(patient.Birth, indexAssessment, TemporalUnit.Year, TemporalBound.Low, 18, true);
        // Stratum 2 starts at 18, so strata 1 and 2 never overlap.
        if (Step5Stratum2_OR1)
        {
            result.SetStratum(Stratum2);
        }

    }



    // Denominator Exclusions

    /*
    Denominator Exclusions
    Denominator Exclusions: Collecting relevant clinical information for determining which patients in the initial population are excluded from the measure 
    1.	Living in Long Term Residential Care Facility
    2.	dead patients
    3.	Receiving Hospice
    4.	Receiving Palliative Care 
    5.	Having a Diagnosis of one of the following:
        - Bipolar Disorder
        - Pervasive Development Disorder
        - Personality Disorder
        - Schizophrenia or Psychotic Disorder
*/


    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Assumes PatientPopulation stored the index assessment; indexing a missing key throws.
        var indexAssessment = result.Results[FirstIndexAssessment].First();

        // Follow-up window is twelve months after the index date, plus or minus 60 days; for an
        // index on 15 March the window runs from 60 days before to 60 days after 15 March of the
        // next year.
        var FollowUpAssessmentPeriod = new EventRef() { EffectiveTime = new DateRangeRef() { Low = indexAssessment.EffectiveTime.Low.AddMonths(12).AddDays(-60), High = indexAssessment.EffectiveTime.Low.AddMonths(12).AddDays(60) } };


        // A listed diagnosis that starts at any time before the end of the follow-up window
        // excludes the patient, including ones before the index date.
        bool diagnoses = patient.Diagnosis
            .Any(
            (d) => (
                    d.ActivityCode.ValueSets.Contains(Diagnosis_BipolarDisorder)
                    || d.ActivityCode.ValueSets.Contains(Diagnosis_PersonalityDisorder)
                    || d.ActivityCode.ValueSets.Contains(Diagnosis_SchizophreniaorPsychoticDisorder)
                    || d.ActivityCode.ValueSets.Contains(Diagnosis_PervasiveDevelopmentalDisorder)
        ) && TemporalOps.StartsBeforeEnd(d, FollowUpAssessmentPeriod, TemporalUnit.Minute, TemporalBound.Low, 0, false));

        // Long-term residential care counts under the same rule: any such encounter starting
        // before the window ends.
        bool longTermResidential = patient.EncountersPerformed
            .Any(
            (ip) => (ip.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility)
                && TemporalOps.StartsBeforeEnd(ip, FollowUpAssessmentPeriod, TemporalUnit.Minute, TemporalBound.Low, 0, false))
            );


        // Death recorded before the end of the follow-up window excludes the patient.
        bool expired = patient.PatientCharacteristicExpired
            .Any(
                (pce) => TemporalOps.StartsBeforeEnd(pce, FollowUpAssessmentPeriod, TemporalUnit.Minute, TemporalBound.Low, 0, false)
            );


        //	Receiving Hospice
        //	Receiving Palliative Care 
        bool palliativeCare = patient.HasHospice(period) || patient.PalliativeCareInPeriod(period);



        // Any one condition is enough to exclude; the order of the checks does not matter.
        if (palliativeCare || longTermResidential || expired || diagnoses)
        {
            result.SetDenominatorExclusion(1);
        }

    }

    /// <summary>
    /// Numerator counts remission: the last PHQ-9 in the follow-up window scores below 5.
    /// </summary>
    public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        var indexAssessment = result.Results[FirstIndexAssessment].First();

        var FollowUpAssessmentPeriod = new EventRef() { EffectiveTime = new DateRangeRef() { Low = indexAssessment.EffectiveTime.Low.AddMonths(12).AddDays(-60), High = indexAssessment.EffectiveTime.Low.AddMonths(12).AddDays(60) } };

        if (FollowUpAssessmentPeriod is null)  { return; }

        // Numerator: There is a PHQ-9 score (Lab Result) with a result value documented 12 months +/- 60 days from the index depression screening date
        var LastFollowUpAssessment = patient.AssessmentPerformed
            .Where((ap) => ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_PHQ9_PHQ_9MTools)
            && TemporalOps.During(ap, FollowUpAssessmentPeriod))
            .OrderBy( l => l.EffectiveTime.Low);

        // Only the latest assessment in the window decides; an earlier low score does not count if
        // a later one is 5 or more.
        if (LastFollowUpAssessment != null &&  LastFollowUpAssessment.Count() > 0)
        {
            var followUp = LastFollowUpAssessment.Last();
            // A missing, text or empty result on the last assessment leaves the patient out of the
            // numerator even when an earlier one qualified.
            if (followUp.Result != null && !followUp.Result.IsTypeST && !string.IsNullOrEmpty(followUp.Result.Value) && followUp.Result.Value.ToDouble() < 5)
            {
                result.SetNumerator(1);
            }
        }
    }
}
