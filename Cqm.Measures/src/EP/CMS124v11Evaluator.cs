using CQMObjectModel = Cqm.Models;
using System.Linq;
using System;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
  /// <summary>
  /// CMS124 - Cervical Cancer Screening (CCS)
  /// </summary>
  public class CMS124v11Evaluator: MeasureEvaluator
  {
    /// <summary>
    /// ctor
    /// </summary>
    public CMS124v11Evaluator()
    {
      // The id carries the version suffix that the criteria below are written against.
      MeasureId = "CMS124v11";
      Subject = CQMObjectModel.Core.MeasureSubject.Patient;
      Scoring = CQMObjectModel.Core.MeasureScoring.Proportion;
      // A single population evaluator is registered for this measure.
      AddLogic(new CMS124v11Population1Evaluator());
    }
  }

  /// <summary>
  /// CMS124 - Cervical Cancer Screening (CCS)
  /// </summary>
  public class CMS124v11Population1Evaluator: LogicEvaluator
  {
    // ValueSets
    private const string LaboratoryTestPerformed_HPVTest = "2.16.840.1.113883.3.464.1003.110.12.1059";
    private const string LaboratoryTestPerformed_PapTest = "2.16.840.1.113883.3.464.1003.108.12.1017";
    private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
    private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
    private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
    private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
    private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
    private const string ProcedurePerformed_HysterectomyWithNoResidualCervix = "2.16.840.1.113883.3.464.1003.198.12.1014";
    private const string Diagnosis_CongenitalAcquiredAbsenceofCervix = "2.16.840.1.113883.3.464.1003.111.12.1016";

    /// <summary>
    /// ctor
    /// </summary>
    public CMS124v11Population1Evaluator()
    {
      Name = "Population1";
    }


    /// <summary>
    /// Initial Patient Population
    /// (
    ///  [PatientCharacteristicBirthdate: "Birthdate"] PatientBirthdate
    ///     where ( Global."CalendarAgeInYearsAt" ( PatientBirthdate.birthDatetime, start of Patient.measurementPeriod ) `meets` 24
    ///         or Global."CalendarAgeInYearsAt" ( PatientBirthdate.birthDatetime, start of Patient.measurementPeriod ) `meets` 64)
    ///     and Patient.gender.code in { "F" } //FC
    ///     and exists ( [Encounter: "Office Visit"]
    ///                  union [Encounter: "Home Healthcare Services"]
    ///                  union [Encounter: "Preventive Care Services - Established Office Visit, 18 and Up"]
    ///                  union [Encounter: "Preventive Care Services-Initial Office Visit, 18 and Up"]
    ///                  union [Encounter: "Online Assessments"]
    ///                  union [Encounter: "Telephone Visits"] VisitEncounter
    ///             where VisitEncounter.relevantPeriod during Patient.measurementPeriod
    ///  )
    /// </summary>
    public override void PatientPopulation(
      CQMObjectModel.Core.MeasureSubject subject,
      CQMObjectModel.Core.MeasureScoring calculation,
      CQMObjectModel.Core.PatientRoot patient,
      CQMObjectModel.Core.MeasurementPeriod period,
      CQMObjectModel.Core.LogicResult result
    )
    {
      // Patient.CalendarAgeInYearsAt ( start of MeasurementPeriod ) meets / before or on 24 years 
      // and Patient.CalendarAgeInYearsAt ( start of Patient.measurementPeriod ) meets 64 )
      bool age21to64 = (
        patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 24, true) &&
        patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 64, true));

      // Patient.gender.code in { "F" } //FC
      bool genderIsFemale = (patient.PatientRef.AdministrativeGenderCode == "F");

      // A visit must fall during the period and belong to one of the listed value sets. One match
      // is enough, and an empty list gives false.
      bool encounterPerformedVisits = 
      patient.EncountersPerformed.Any(enc => enc.During(period)
        && (   enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
          || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices)
          || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp)
          || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)
          || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
          || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)));
      
      // The age window, female gender code "F" and a qualifying visit are all required. A gender
      // code other than exactly "F", including null, fails.
      if (age21to64 && genderIsFemale && encounterPerformedVisits)
      {
        result.SetPatientPopulation(1);
      }
    }

    /// <summary>
    /// Denominator Exclusion
    /// ( //Patient.LongTermCarePeriods - gen LongtermCare RelatedEvtPeterval (Intervals.Merge(Patient.LongTermCarePeriods) collapse by overlapping or meeting periods)
    ///       exists ([Procedure, Performed: "Hysterectomy with No Residual Cervix"] HysterectomywithNoResidualCervix
    ///                 where HysterectomywithNoResidualCervix.relevantPeriod ends before Patient.measurementPeriod.low)//Ends before - * Note - can't run into outer edges, ends on or before

    ///   or exists ([Diagnosis: "Congenital or Acquired Absence of Cervix"] CongenitalAcquiredAbsenceofCervix
    ///                 where CongenitalAcquiredAbsenceofCervix.prevalencePeriod starts before or during Patient.measurementPeriod) //starts on or before

    ///   or Patient.PalliativeCare8764.hasPalliativecare
    ///   or Patient."Has Hospice between July 1, 2021 and June 30, 2022"
    /// )
    /// </summary>
    public override void DenominatorExclusion(
      CQMObjectModel.Core.MeasureSubject subject,
      CQMObjectModel.Core.PatientRoot patient,
      CQMObjectModel.Core.MeasurementPeriod period,
      CQMObjectModel.Core.LogicResult result
    )
    {
      // One hysterectomy procedure that passes EndsBeforeEnd against the period is enough to
      // exclude the patient. Procedures outside the value set are ignored whatever their timing.
      bool priorHysterctomyWithNoResidualCervixExcl = patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_HysterectomyWithNoResidualCervix)
        && pp.EndsBeforeEnd (period)); 

      // The absence-of-cervix diagnosis is tested with StartsBeforeEnd against the period. One
      // matching diagnosis is enough.
      bool congenitalAquiredAbscentOfCerviExcl = patient.Diagnosis.Any(pa => pa.StartsBeforeEnd(period)
        && pa.ActivityCode.ValueSets.Contains(Diagnosis_CongenitalAcquiredAbsenceofCervix));

      // Hospice and palliative care are checked first, and any one of the four conditions excludes
      // the patient. Short-circuiting skips the rest once one is true.
      if (
          (patient.HasHospice(period) || patient.PalliativeCareInPeriod(period))

         || priorHysterctomyWithNoResidualCervixExcl
         || congenitalAquiredAbscentOfCerviExcl    
          )
      {
        result.SetDenominatorExclusion(1);
      }
    }

    /// <summary>
    /// Numerator
    /// (
    ///       exists ([Laboratory Test, Performed: "Pap Test"] PapTest
    ///             where (PapTest.result in { Normal, Abnormal}) and PapTest.result not null and PapTest.relevantPeriod ends 3 years or less before or on Patient.measurementPeriod.high)-- Ends 3 years or less before or on

    ///   or exists ([Laboratory Test, Performed: "HPV Test"] HPVTest
    ///             where (HPVTest.result in { Normal, Abnormal}) and  HPVTest.result not null and HPVTest.relevantPeriod ends 5 years or less before or on Patient.measurementPeriod.high and HPVTest.relevantPeriod starts 30 years or less before or on Patient.birthDateTime) //the last condition is not in the original measure -- "starts 30 years or less before or on".
    /// )
    /// </summary>
    public override void Numerator(
      CQMObjectModel.Core.MeasureSubject subject,
      CQMObjectModel.Core.PatientRoot patient,
      CQMObjectModel.Core.MeasurementPeriod period,
      CQMObjectModel.Core.LogicResult result
    )
    {
      // Cervical cytology with a result within 3 years before the end
      // of the measurement period
      bool papSmearWtihinMeasurementPeriod = patient.LaboratoryTestPerformed.Any(ltp =>
        ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_PapTest)
        && ltp.Result != null && !String.IsNullOrEmpty(ltp.Result.Value)
        && ltp.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.High, 3, true));

      // Human papillomavirus (HPV) test with a result within 5 years before the end
      // of the measurement period, performed at age 30 or older
      bool hpvWithinMeasurementPeriod = patient.LaboratoryTestPerformed.Any(ltp =>
        ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_HPVTest)
        && ltp.Result != null && !String.IsNullOrEmpty(ltp.Result.Value)
        && ltp.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.High, 5, true)
        && patient.Birth.StartsBeforeStart(ltp, TemporalUnit.Year, TemporalBound.Low, 30, true));

      // Either a Pap test within 3 years or an HPV test within 5 years is enough. Both require a
      // non-empty result value, so a test with a null Result never counts however recent it is.
      if (papSmearWtihinMeasurementPeriod || hpvWithinMeasurementPeriod)
      {
        result.SetNumerator(1);
      }
    }
  }
}
