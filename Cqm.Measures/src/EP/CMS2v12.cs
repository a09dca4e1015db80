using Cqm.Measures.Utils;
using Cqm.Models.Qrda;
using System.Linq;
using TemporalBound = Cqm.Measures.Utils.TemporalBound;
using TemporalUnit = Cqm.Measures.Utils.TemporalUnit;

namespace Cqm.Measures.EP;

/// <summary>
/// Proportion measure for a single patient; the only population logic registered is Population1, so
/// every score comes from that evaluator.
/// </summary>
public class CMS2v12Evaluator : MeasureEvaluator
{
  public CMS2v12Evaluator()
  {
    MeasureId = "CMS2v12";
    Subject = Cqm.Models.Core.MeasureSubject.Patient;
    Scoring = Cqm.Models.Core.MeasureScoring.Proportion;

    AddLogic(new CMS2v12Population1Evaluator());
  }
}

public class CMS2v12Population1Evaluator : LogicEvaluator
{
  private const string Diagnosis_BipolarDiagnosis = "2.16.840.1.113883.3.600.450";

  private const string Diagnosis_DepressionDiagnosis = "2.16.840.1.113883.3.600.145";

  private const string EncounterPerformed_DepressionScreeningEncounterCodes =
    "2.16.840.1.113883.3.600.1916";

  private const string EncounterPerformed_PhysicalTherapyEvaluation =
    "2.16.840.1.113883.3.526.3.1022";

  private const string EncounterPerformed_TelephoneVisits =
    "2.16.840.1.113883.3.464.1003.101.12.1080";

  private const string InterventionOrder_ReferralForAdolescentDepression =
    "2.16.840.1.113883.3.526.3.1570";

  private const string InterventionOrder_ReferralForAdultDepression =
    "2.16.840.1.113883.3.526.3.1571";

  private const string InterventionPerformed_FollowUpAdolescentDepression =
    "2.16.840.1.113883.3.526.3.1569";

  private const string InterventionPerformed_FollowUpAdultDepression =
    "2.16.840.1.113883.3.526.3.1568";

  private const string MedicationOrder_AdolescentDepressionMedications =
    "2.16.840.1.113883.3.526.3.1567";

  private const string MedicationOrder_AdultDepressionMedications =
    "2.16.840.1.113883.3.526.3.1566";

  private const string Notdone_MedicalrReason = "2.16.840.1.113883.3.526.3.1007";

  private const string Notdone_PatientDeclined = "2.16.840.1.113883.3.526.3.1582";

  private const string AssessmentPerformed_AdolescentDepressionScreening = "73831-0";

  private const string AssessmentPerformed_AdultDepressionScreening = "73832-8";

  private const string Result_PositiveDepressionScreening_Code = "428181000124104";

  private const string Result_NegativeDepressionScreening_Code = "428171000124102";

  private const string QualifyingEncounterforDepressionScreening =
    "Qualifying Encounter for Depression Screening";

  public CMS2v12Population1Evaluator()
  {
    Name = "Population1";
  }

  // Initial Population: OR of 1 calculation operation
  public override void PatientPopulation(
    Cqm.Models.Core.MeasureSubject subject,
    Cqm.Models.Core.MeasureScoring calculation,
    Cqm.Models.Core.PatientRoot patient,
    Cqm.Models.Core.MeasurementPeriod period,
    Cqm.Models.Core.LogicResult result)
  {
    // Patients 12 years of age or older at the start of the measurement period
    var patientElementQualifyingProvider =
      patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 12, true);

    // Qualifying encounters that happened during the measurement period
    var patientElementQualifyingEpisode = patient.EncountersPerformed
      .Where(enc => (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DepressionScreeningEncounterCodes) ||
                     enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PhysicalTherapyEvaluation) ||
                     enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)) &&
                    enc.During(period))
      .ToList();

    // if patientElementQualifyingProvider is true AND patientElementQualifyingEpisode is not empty
    if (patientElementQualifyingProvider && patientElementQualifyingEpisode.Count > 0)
    {
      result.SetPatientPopulation(1u);
      result.Encounters.Add(QualifyingEncounterforDepressionScreening,
        patientElementQualifyingEpisode);
    }
  }

  // Denominator Exclusions: OR of 1 calculation operation
  public override void DenominatorExclusion(
    Cqm.Models.Core.MeasureSubject subject,
    Cqm.Models.Core.PatientRoot patient,
    Cqm.Models.Core.MeasurementPeriod period,
    Cqm.Models.Core.LogicResult result)
  {
    // The indexer assumes PatientPopulation already stored this key, which it does only when the
    // patient qualified; evaluating a patient outside the initial population here would have no
    // list to read.
    var qualifyingEcounter = result.Encounters[QualifyingEncounterforDepressionScreening];

    // Have a diagnosis of depression or bipolar disorder
    if (patient.Diagnosis.Any(d =>
          (d.ActivityCode.ValueSets.Contains(Diagnosis_DepressionDiagnosis) ||
           d.ActivityCode.ValueSets.Contains(Diagnosis_BipolarDiagnosis)) &&
          qualifyingEcounter.Any(ep => d.StartsBeforeStart(ep, TemporalUnit.Minute, TemporalBound.Low, 0, false))))
    {
      result.SetDenominatorExclusion(1u);
    }
  }

  // Numerator: OR of 3 calculation operations
  public override void Numerator(
    Cqm.Models.Core.MeasureSubject subject,
    Cqm.Models.Core.PatientRoot patient,
    Cqm.Models.Core.MeasurementPeriod period,
    Cqm.Models.Core.LogicResult result)
  {
    // All three checks always run; each one reads the encounter list stored by PatientPopulation,
    // so this method must run after the patient has entered the initial population.
    var patientElementResult1 = NUM001(patient, period, result);

    var patientElementResult2 = NUM002(patient, period, result);

    var patientElementResult3 = NUM003(patient, period, result);

    if (patientElementResult1 || patientElementResult2 || patientElementResult3)
    {
      result.SetNumerator(1u);
    }
  }


  // Denominator Exceptions: OR of 2 calculation operations
  public override void DenominatorException(
    Cqm.Models.Core.MeasureSubject subject,
    Cqm.Models.Core.PatientRoot patient,
    Cqm.Models.Core.MeasurementPeriod period,
    Cqm.Models.Core.LogicResult result)
  {
    var epList = result.Encounters[QualifyingEncounterforDepressionScreening];

    // Adolescent Depression Screening Not Done
    var patientElementDenominatorException1 = patient.AssessmentPerformed.Any(rka =>
      rka.ActivityCode.Code == AssessmentPerformed_AdolescentDepressionScreening &&
      rka.NegationReason is not null && rka.NegationReason.ReasonCode is not null &&
      (rka.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalrReason) ||
       rka.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientDeclined)) &&
      epList.Any(ep => rka.StartsDuring(ep)));

    // Any adolescent screening with a recorded result within the 14-day window before an encounter
    // cancels the not-done exception below, so a documented screening outranks a not-done reason.
    var patientElementDenominatorException2 = patient.AssessmentPerformed.Any(rka =>
      epList.Any(ep => rka.StartsBeforeStart(ep, TemporalUnit.Day, TemporalBound.High, 14, true))
      && rka.ActivityCode.Code == AssessmentPerformed_AdolescentDepressionScreening &&
      rka.Result is not null);

    // Adult Depression Screening Not Done
    var patientElementDenominatorException3 = patient.AssessmentPerformed.Any(rka =>
      rka.ActivityCode.Code == AssessmentPerformed_AdultDepressionScreening &&
      rka.NegationReason is not null && rka.NegationReason.ReasonCode is not null &&
      (rka.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalrReason) ||
       rka.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientDeclined)) &&
      epList.Any(ep => rka.StartsDuring(ep)));

    var patientElementDenominatorException4 = patient.AssessmentPerformed.Any(rka =>
      epList.Any(ep => rka.StartsBeforeStart(ep, TemporalUnit.Day, TemporalBound.High, 14, true))
      && rka.ActivityCode.Code == AssessmentPerformed_AdultDepressionScreening &&
      rka.Result is not null);

    // An exception applies only when a not-done screening exists and no screening with a result
    // does; each age track is checked on its own, so either track alone can set it.
    if ((patientElementDenominatorException1 && !patientElementDenominatorException2) ||
        (patientElementDenominatorException3 && !patientElementDenominatorException4))
    {
      result.SetDenominatorException(1u);
    }
  }

  private bool NUM001(Cqm.Models.Core.PatientRoot patient,
    Cqm.Models.Core.MeasurementPeriod period,
    Cqm.Models.Core.LogicResult result)
  {
    var epList = result.Encounters[QualifyingEncounterforDepressionScreening];

    // Find the most recent AssessmentPerformed that meets the criteria for the Adolescent Depression Screening
    var mostRecentAP = patient.AssessmentPerformed.Where(rka =>
        rka.ActivityCode.Code == AssessmentPerformed_AdolescentDepressionScreening &&
        rka.Result is not null && rka.Result.Code is not null
        && epList.Any(ep => rka.StartsBeforeStart(ep, TemporalUnit.Day, TemporalBound.High, 14, true)
                            || rka.StartsSameDay(ep)))
      .MostRecent(mr => mr.EffectiveTime.Low);

    if (mostRecentAP is null)
    {
      return false;
    }

    // Check if the patient was 17 years old before the measurement period
    var patientElement2 =
      patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 17, true);

    // Check if the most recent AP result is negative and the patient is 17 years old before the measurement period
    if (mostRecentAP.Result.Code.Code == Result_NegativeDepressionScreening_Code &&
        patientElement2)
    {
      return true;
    }

    // Check if the most recent AP result is positive and the patient is 17 years old before the measurement period
    return mostRecentAP.Result.Code.Code == Result_PositiveDepressionScreening_Code && patientElement2 &&
           (patient.InterventionPerformed.Any(ip =>
              ip.StartsSameDay(mostRecentAP) &&
              ip.ActivityCode.ValueSets.Contains(
                InterventionPerformed_FollowUpAdolescentDepression)) ||
            patient.InterventionOrders.Any(io =>
              io.StartsSameDay(mostRecentAP) &&
              io.ActivityCode.ValueSets.Contains(
                InterventionOrder_ReferralForAdolescentDepression)) ||
            patient.MedicationsOrdered.Any(mo =>
              mo.StartsSameDay(mostRecentAP) &&
              mo.ActivityCode.ValueSets.Contains(
                MedicationOrder_AdolescentDepressionMedications)));
  }
  
  private bool NUM002(
    Cqm.Models.Core.PatientRoot patient,
    Cqm.Models.Core.MeasurementPeriod period,
    Cqm.Models.Core.LogicResult result
  )
  {
    var epList = result.Encounters[QualifyingEncounterforDepressionScreening];

    // Find the most recent AssessmentPerformed that meets the criteria for the Adolescent Depression Screening
    var mostRecentAdolescent = patient.AssessmentPerformed.Where(rka =>
        rka.ActivityCode.Code == AssessmentPerformed_AdolescentDepressionScreening &&
        rka.Result is not null && rka.Result.Code is not null
        && epList.Any(ep => rka.StartsBeforeStart(ep, TemporalUnit.Day, TemporalBound.High, 14, true)
                            || rka.StartsSameDay(ep)))
      .MostRecent(mr => mr.EffectiveTime.Low);

    // Find the most recent AssessmentPerformed that meets the criteria for the Adult Depression Screening
    var mostRecentAdult = patient.AssessmentPerformed.Where(rka =>
        rka.ActivityCode.Code == AssessmentPerformed_AdultDepressionScreening &&
        rka.Result is not null && rka.Result.Code is not null
        && epList.Any(ep => rka.StartsBeforeStart(ep, TemporalUnit.Day, TemporalBound.High, 14, true)
                            || rka.StartsSameDay(ep)))
      .MostRecent(mr => mr.EffectiveTime.Low);

    // A patient with neither an adolescent nor an adult screening in the window cannot meet this
    // branch.
    if (mostRecentAdolescent is null && mostRecentAdult is null)
    {
      return false;
    }

    // Check if patient is 17 years old during the measurement period
    var patientElement2 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 17, true) 
                          && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 18, false);
    
    // Check if the most recent AP result is negative and the patient is 17 years old during the measurement period of 0-12 months
    if (mostRecentAdolescent != null && mostRecentAdolescent.Result.Code.Code == Result_NegativeDepressionScreening_Code &&
        patientElement2)
    {
      return true;
    }
    
    // Check if the most recent AP result is positive and the patient is 17 years old during the measurement period of 0-12 months
    if (mostRecentAdolescent != null && mostRecentAdolescent.Result.Code.Code == Result_PositiveDepressionScreening_Code &&
       patientElement2)
    {
      if (patient.InterventionPerformed.Any(ip =>
          ip.StartsSameDay(mostRecentAdolescent) &&
          ip.ActivityCode.ValueSets.Contains(
            InterventionPerformed_FollowUpAdolescentDepression)) ||
        patient.InterventionOrders.Any(io =>
          io.StartsSameDay(mostRecentAdolescent) &&
          io.ActivityCode.ValueSets.Contains(
            InterventionOrder_ReferralForAdolescentDepression)) ||
        patient.MedicationsOrdered.Any(mo =>
        mo.StartsSameDay(mostRecentAdolescent) &&
        mo.ActivityCode.ValueSets.Contains(
          MedicationOrder_AdolescentDepressionMedications)))
      {
        return true;
      }
    }

    
    // Check if the most recent AP result is negative and the patient is 18 years old during the measurement period
    if (mostRecentAdult != null &&
        mostRecentAdult.Result.Code.Code == Result_NegativeDepressionScreening_Code &&
       patientElement2)
    {
      return true;
    }

    // Check if the most recent AP result is positive and the patient is 18 years old during the measurement period
    return mostRecentAdult != null && mostRecentAdult.Result.Code.Code == Result_PositiveDepressionScreening_Code &&
           patientElement2 && (patient.InterventionPerformed.Any(ip =>
             ip.StartsSameDay(mostRecentAdult) &&
             ip.ActivityCode.ValueSets.Contains(InterventionPerformed_FollowUpAdultDepression)) ||
         patient.InterventionOrders.Any(io =>
           io.StartsSameDay(mostRecentAdult) &&
           io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralForAdultDepression)) ||
         patient.MedicationsOrdered.Any(mo =>
           mo.StartsSameDay(mostRecentAdult) &&
           mo.ActivityCode.ValueSets.Contains(MedicationOrder_AdultDepressionMedications)));
  }
  
  private bool NUM003(Cqm.Models.Core.PatientRoot patient,
    Cqm.Models.Core.MeasurementPeriod period,
    Cqm.Models.Core.LogicResult result)
  {
    var epList = result.Encounters[QualifyingEncounterforDepressionScreening];
    
    // NUM003 covers only the adult screening instrument, with the same 14-day or same-day window
    // used in the other numerator checks.
    var mostRecentAP = patient.AssessmentPerformed.Where(rka =>
        rka.ActivityCode.Code == AssessmentPerformed_AdultDepressionScreening &&
        rka.Result is not null && rka.Result.Code is not null
        && epList.Any(ep => rka.StartsBeforeStart(ep, TemporalUnit.Day, TemporalBound.High, 14, true)
                            || rka.StartsSameDay(ep)))
      .MostRecent(mr => mr.EffectiveTime.Low);
    
    if (mostRecentAP is null)
    {
      return false;
    }
    
    // Age is measured at 18 years against the low bound of the period.
    var patientElement2 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true);
    
    // Check if the most recent AP result is negative and the patient is 18 years old before the measurement period
    if (mostRecentAP.Result.Code.Code == Result_NegativeDepressionScreening_Code &&
        patientElement2)
    {
      return true;
    }
    
    // Check if the most recent AP result is positive and the patient is 18 years old before the measurement period
    return mostRecentAP.Result.Code.Code == Result_PositiveDepressionScreening_Code && patientElement2 &&
         (patient.InterventionPerformed.Any(ip =>
           ip.StartsSameDay(mostRecentAP) &&
           ip.ActivityCode.ValueSets.Contains(InterventionPerformed_FollowUpAdultDepression)) ||
       patient.InterventionOrders.Any(io =>
         io.StartsSameDay(mostRecentAP) &&
         io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralForAdultDepression)) ||
       patient.MedicationsOrdered.Any(mo =>
         mo.StartsSameDay(mostRecentAP) &&
         mo.ActivityCode.ValueSets.Contains(MedicationOrder_AdultDepressionMedications)));
  }
}
