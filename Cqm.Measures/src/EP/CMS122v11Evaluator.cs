using CQMObjectModel = Cqm.Models;
using System.Linq;
using System;
using System.Globalization;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
  /// <summary>
  /// CMS122 - Diabetes: Hemoglobin A1c (HbA1c) Poor Control (> 9%)
  /// </summary>
  public class CMS122v11Evaluator: MeasureEvaluator
  {
    /// <summary>
    /// ctor
    /// </summary>
    public CMS122v11Evaluator()
    {
      // The id carries the version suffix, and the population logic below follows that version's
      // criteria, so changing one without the other leaves them out of step.
      MeasureId = "CMS122v11";
      Subject = CQMObjectModel.Core.MeasureSubject.Patient;
      Scoring = CQMObjectModel.Core.MeasureScoring.Proportion;
      // Only one logic evaluator is registered, so every result for this measure comes from the
      // "Population1" evaluator below.
      AddLogic(new CMS122v11Population1Evaluator());
    }
  }

  /// <summary>
  /// CMS122 - Diabetes: Hemoglobin A1c (HbA1c) Poor Control (> 9%)
  /// </summary>
  public class CMS122v11Population1Evaluator: LogicEvaluator
  {
    // ValueSets
    private const string Diagnosis_Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";
    private const string Diagnosis_FrailtyDiagnosis = "2.16.840.1.113883.3.464.1003.113.12.1074";
    private const string Diagnosis_AdvancedIllness = "2.16.840.1.113883.3.464.1003.110.12.1082";
    private const string Symptom_FrailtySymptom = "2.16.840.1.113883.3.464.1003.113.12.1075";
    /// <summary>
    /// These five constants are single codes, not value-set identifiers. They are compared with
    /// ActivityCode.Code rather than looked up in ActivityCode.ValueSets, so moving one into the
    /// value-set checks would stop it matching.
    /// </summary>
    private const string EncounterPerformed_MNTgroupeach30minutes = "97804";
    private const string EncounterPerformed_MNTinitialAssessmentInterventionIndividualftf15minutes = "97802";
    private const string EncounterPerformed_MNTReAssessmentInterventionIndividualftf15minutes = "97803";
    private const string EncounterPerformed_MNTReAssessmentSubsequentInterventionIndividualftf15minutes = "G0270";
    private const string EncounterPerformed_MNTReAssessmentSubsequentInterventionIndividualftf30minutes = "G0271";
    private const string EncounterPerformed_NutritionServices = "2.16.840.1.113883.3.464.1003.1006";
    private const string EncounterPerformed_NonacuteInpatient = "2.16.840.1.113883.3.464.1003.101.12.1084";
    private const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";
    private const string EncounterPerformed_Observation = "2.16.840.1.113883.3.464.1003.101.12.1086";
    private const string EncounterPerformed_Outpatient = "2.16.840.1.113883.3.464.1003.101.12.1087";
    private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
    private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
    private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    private const string EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1025";
    private const string EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1023";
    private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
    private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
    private const string LaboratoryTest_HbA1c = "2.16.840.1.113883.3.464.1003.198.12.1013";
    private const string MedicationActive_DementiaMedications = "2.16.840.1.113883.3.464.1003.196.12.1510";
    private const string Intervention_HospiceCareAmbulatory = "2.16.840.1.113762.1.4.1108.15";
    private const string Device_FrailtyDevice = "2.16.840.1.113883.3.464.1003.118.12.1300";
    private const string DischargeStatus_DischargedHealthCareFacilityHospiceCare = "428371000124100";
    private const string DischargeStatus_DischargedHomeHospiceCare = "428361000124107";

    /// <summary>
    /// ctor
    /// </summary>
    public CMS122v11Population1Evaluator()
    {
      Name = "Population1";
    }

    /// <summary>
    /// Initial Patient Population
    /// (
    ///  [Diagnosis: "Diabetes"] PatientDiagnosis
    ///    where PatientDiagnosis.prevalencePeriod overlaps Patient.measurementPeriod
    ///      and Patient.birthDateTime starts before start of Patient.measurementPeriod + 18 years
    ///      and Patient.birthDateTime before start of Patient.measurementPeriod + 75 years
    ///      and exists ([Encounter: "Office Visit"]
    ///                    union [Encounter: "Annual Wellness Visit"]
    ///                    union [Encounter: "Preventive Care Services - Established Office Visit, 18 and Up"]
    ///                    union [Encounter: "Preventive Care Services-Initial Office Visit, 18 and Up"]
    ///                    union [Encounter: "Home Healthcare Services"]
    ///                    union [Encounter: "Nutrition Services"]
    ///                    union [Encounter: "Telephone Visits"]
    ///                    union [Encounter: "Medical Nutrition Therapy Group Therapy (Reassessment Subsequent Intervention) - Face-to-Face 30 Minutes or > 120 Minutes"]
    ///                    union [Encounter: "Medical Nutrition Therapy (Reassessment Subsequent Intervention face-to-face) - Face-to-Face 15 Minutes"]
    ///                    union [Encounter: "Medical Nutrition Therapy(Recommendations) - Face-to-Face 15 Minutes"]
    ///                    union [Encounter: "Medical Nutrition Therapy - Family Nutrition Therapy(ReAssessment-Intervention) - Face-to-Face 15 Minutes"]
    ///                    union [Encounter: "Medical Nutrition Therapy(Initial Assessment/Intervention) - Face-to-Face 15 Mintues"]
    ///                    union [Encounter: "Medical Nutrition Therapy - Group - Each 30 minutes"]) qualifyingEncounter
    ///        where qualifyingEncounter.relevantPeriod during Patient.measurementPeriod
    ///
    /// )
    /// </summary>
    public override void PatientPopulation(
      CQMObjectModel.Core.MeasureSubject subject,
      CQMObjectModel.Core.MeasureScoring calculation,
      CQMObjectModel.Core.PatientRoot patient,
      CQMObjectModel.Core.MeasurementPeriod period,
      CQMObjectModel.Core.LogicResult result
    )
    {
      // Patient.Diagnosis..Diabetes" PatientDiagnosis
      //   where PatientDiagnosis.prevalencePeriod overlaps Patient.measurementPeriod
      bool diabetesDianosis = patient.Diagnosis.Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_Diabetes)
        && pa.Overlaps(period));
      
      // Patient.birthDateTime starts before start of Patient.measurementPeriod + 18 years
      // and Patient.birthDateTime before start of Patient.measurementPeriod + 75 years
      bool age18to75 = (
        patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true) &&
        patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 75, false));

      // A qualifying encounter must fall during the period and match any one of the value sets or
      // codes. One such encounter is enough, repeats change nothing, and an empty encounter list
      // gives false.
      bool encountersPerformedVisits = patient.EncountersPerformed.Any(enc => enc.During(period)
        && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
          || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit)
          || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up)
          || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up)
          || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices)
          || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NutritionServices)
          || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)
          || enc.ActivityCode.Code == EncounterPerformed_MNTgroupeach30minutes
          || enc.ActivityCode.Code == EncounterPerformed_MNTinitialAssessmentInterventionIndividualftf15minutes
          || enc.ActivityCode.Code == EncounterPerformed_MNTReAssessmentInterventionIndividualftf15minutes
          || enc.ActivityCode.Code == EncounterPerformed_MNTReAssessmentSubsequentInterventionIndividualftf15minutes
          || enc.ActivityCode.Code == EncounterPerformed_MNTReAssessmentSubsequentInterventionIndividualftf30minutes));

      // All three conditions must hold. If any fails, nothing is written to the result, so the
      // patient stays outside the population.
      if (diabetesDianosis && age18to75 && encountersPerformedVisits)
      {
        result.SetPatientPopulation(1);
      }
    }

    /// <summary>
    /// Denominator Exclusion
    /// ( //Patient.LongTermCarePeriods - gen LongtermCare RelatedEvtPeterval (Intervals.Merge(Patient.LongTermCarePeriods) collapse by overlapping or meeting periods)
    ///   AIFrailLTCF.“Is Age 66 or Older Living Long Term in a Nursing Home” //StartBefore (final parameter false) logic says so
    ///   or PalliativeCare.“Received Palliative Care in the Measurement Period” //prevalence period overlaps. Logic refers to codes in Intervention and Prevalnce Ranges
    ///   or AIFrailLTCF.“Has Hospice” //Overlaps
    ///   or AIFrailLTCF."Is Age 66 or Older with an Advanced Illness and Frailty") //Overlaps FrailLongTerm
    /// )
    /// </summary>
    /// <param name="subject">The subject.</param>
    /// <param name="patient">The patient.</param>
    /// <param name="period">The period.</param>
    /// <param name="result">The result.</param>
    public override void DenominatorExclusion(
      CQMObjectModel.Core.MeasureSubject subject,
      CQMObjectModel.Core.PatientRoot patient,
      CQMObjectModel.Core.MeasurementPeriod period,
      CQMObjectModel.Core.LogicResult result
    )
    {
      // Any one exclusion is enough. The || operators short-circuit left to right, so the later
      // checks do not run once an earlier one returns true.
      if (
           patient.AIFrailLTCFIsAge66OlderLivingLongTermNursingHome(period)
        || patient.PalliativeCareInPeriod(period)
        || patient.HasHospice(period) 
        || patient.AIFrailLTCFIsAge66OlderWithAdvancedIllnessAndFrailty(period)
        )
      {
        result.SetDenominatorExclusion(1);
      }
    }

    public override void Numerator(
      CQMObjectModel.Core.MeasureSubject subject,
      CQMObjectModel.Core.PatientRoot patient,
      CQMObjectModel.Core.MeasurementPeriod period,
      CQMObjectModel.Core.LogicResult result
    )
    {
      // Only HbA1c tests inside the period are kept. The query is deferred, so MostRecent
      // enumerates it again from the patient's list.
      var HbA1cs = patient.LaboratoryTestPerformed.Where(ltr => ltr.ActivityCode.ValueSets.Contains(LaboratoryTest_HbA1c)
        && ltr.During(period));

      // The latest test is chosen by EffectiveTime.Low. It is null when no HbA1c test falls in the
      // period.
      var MostRecentHbA1c = HbA1cs.MostRecent(ob => ob.EffectiveTime.Low);

      // Only the most recent test is judged. If it has no result value, the numerator is met even
      // when an earlier test in the period had a normal value.
      bool missingResultValue = MostRecentHbA1c != null && (MostRecentHbA1c.Result == null || string.IsNullOrEmpty(MostRecentHbA1c.Result.Value));

      bool HbA1cValueGT9percent = false;
      // A result typed as ST is never parsed. A value that double.TryParse rejects leaves the flag
      // false. Parsing uses the invariant culture's number format, so the decimal separator is a
      // point whatever the machine's culture.
      if (MostRecentHbA1c?.Result != null && 
        !MostRecentHbA1c.Result.IsTypeST &&
        !string.IsNullOrEmpty(MostRecentHbA1c.Result.Value) && 
        double.TryParse(MostRecentHbA1c.Result.Value.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double HbA1cValue))
      {
        // The comparison is strictly greater than. For example, "9" or "9.0" gives false and "9.1"
        // gives true.
        HbA1cValueGT9percent = (HbA1cValue > 9);
      }

      
      // This uses the same filter as the query above, so it is true exactly when MostRecentHbA1c
      // is null. Having no test in the period therefore counts as poor control.
      bool noHbA1cRecorded = !patient.LaboratoryTestPerformed.Any(ltp => ltp.ActivityCode.ValueSets.Contains(LaboratoryTest_HbA1c) && ltp.During(period));


      // A latest test that has a value but is ST-typed or unparsable meets none of these three
      // conditions, so it does not set the numerator.
      if (missingResultValue || HbA1cValueGT9percent || noHbA1cRecorded)
      {
        result.SetNumerator(1);
      }
    }
  }
}
