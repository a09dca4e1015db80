using CQMObjectModel = Cqm.Models;
using System.Linq;
using System;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
  /// <summary>
  /// CMS125 - Breast Cancer Screening
  /// </summary>
  public class CMS125v11Evaluator: MeasureEvaluator
  {
    /// <summary>
    /// ctor
    /// </summary>
    public CMS125v11Evaluator()
    {
      // The id carries the version suffix that the criteria below are written against.
      MeasureId = "CMS125v11";
      Subject = CQMObjectModel.Core.MeasureSubject.Patient;
      Scoring = CQMObjectModel.Core.MeasureScoring.Proportion;
      // A single population evaluator is registered for this measure.
      AddLogic(new CMS125v11Population1Evaluator());
    }
  }

  /// <summary>
  /// CMS125 - Breast Cancer Screening
  /// </summary>
  public class CMS125v11Population1Evaluator: LogicEvaluator
  {
    // ValueSets
    private const string Diagnosis_Historyofbilateralmastectomy = "2.16.840.1.113883.3.464.1003.198.12.1068";
    private const string Diagnosis_StatusPostLeftMastectomy = "2.16.840.1.113883.3.464.1003.198.12.1069";
    private const string Diagnosis_StatusPostRightMastectomy = "2.16.840.1.113883.3.464.1003.198.12.1070";
    private const string Diagnosis_UnilateralMastectomyUnspecifiedLaterality = "2.16.840.1.113883.3.464.1003.198.12.1071";
    /// <summary>
    /// These two are single anatomical site codes, not value sets. They are compared with a
    /// diagnosis's TargetSiteCode.Code to give laterality to the unspecified-laterality mastectomy
    /// diagnosis.
    /// </summary>
    private const string AnatomicalLocationSiteLeft = "7771000";
    private const string AnatomicalLocationSiteRight = "24028007";
    private const string DiagnosticStudyPerformed_Mammography = "2.16.840.1.113883.3.464.1003.108.12.1018";
    private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
    private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
    private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
    private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
    private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
    private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
    private const string ProcedurePerformed_BilateralMastectomy = "2.16.840.1.113883.3.464.1003.198.12.1005";
    private const string ProcedurePerformed_UnilateralMastectomyLeft = "2.16.840.1.113883.3.464.1003.198.12.1133";
    private const string ProcedurePerformed_UnilateralMastectomyRight = "2.16.840.1.113883.3.464.1003.198.12.1134";

    /// <summary>
    /// ctor
    /// </summary>
    public CMS125v11Population1Evaluator()
    {
      Name = "Population1";
    }

    /// <summary>
    /// Initial Patient Population
    /// (
    ///  [PatientCharacteristicBirthdate: "Birthdate"] PatientBirthdate
    ///     where ( Global."CalendarAgeInYearsAt" ( PatientBirthdate.birthDatetime, start of Patient.measurementPeriod ) `meets`
    ///                     52 `or before`
    ///                     and year of start of Patient.measurementPeriod `meets` 74 `or before calendar year`)
    ///    and Patient.gender.code in { "F" } //FC
    ///    and exists ( [Encounter: "Office Visit"]
    ///                 union [Encounter: "Annual Wellness Visit"]
    ///                 union [Encounter: "Home Healthcare Services"]
    ///                 union [Encounter: "Preventive Care Services - Established Office Visit, 18 and Up"]
    ///                 union [Encounter: "Preventive Care Services-Initial Office Visit, 18 and Up"]
    ///                 union [Encounter: "Online Assessments"]
    ///                 union [Encounter: "Telephone Visits"] VisitEncounter
    ///                 where VisitEncounter.relevantPeriod during Patient.measurementPeriod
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
      // Patient.CalendarAgeInYearsAt ( start of MeasurementPeriod )
      // and year of start of Patient.measurementPeriod )
      bool age51to74 = (
        patient.Birth.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.Low, 52, true) &&
        patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 74) );

      // Patient.gender.code in { "F" } //FC
      bool genderIsFemale = (patient.PatientRef.AdministrativeGenderCode == "F");

      // A visit must fall during the period and match one listed value set. One match is enough,
      // and an empty list gives false.
      bool encounterPerformedVisits =
      patient.EncountersPerformed.Any(enc => enc.During(period)
        && (   enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
          || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit)
          || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices)
          || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp)
          || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)
          || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
          || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)));
      
      // The age window, female gender code "F" and a qualifying visit are all required. A null or
      // different gender code fails.
      if (age51to74 && genderIsFemale && encounterPerformedVisits)
      {
        result.SetPatientPopulation(1);
      }
    }

    /// <summary>
    /// Denominator Exclusion
    /// (exists ([Diagnosis: "Status Post Left Mastectomy"] StatusPostLeftMastectomy
    ///          where StatusPostLeftMastectomy.prevalencePeriod starts before or during Patient.measurementPeriod)
    ///  or exists ([Diagnosis: "Unilateral Mastectomy, Unspecified Laterality"] UnilateralMastectomyUnspecifiedLaterality
    ///             where UnilateralMastectomyUnspecifiedLaterality.prevalencePeriod starts before or during Patient.measurementPeriod
    ///               and UnilateralMastectomyUnspecifiedLaterality.anatomicalLocationSite ~ "Left breast"

    ///  or exists ([Procedure, Performed: "Unilateral Mastectomy, Left"] UnilateralMastectomyLeft
    ///             where UnilateralMastectomyLeft.relevantPeriod ends before Patient.measurementPeriod.low)
    ///  or exists ([Diagnosis: "Status Post Right Mastectomy"] StatusPostRightMastectomy
    ///             where StatusPostRightMastectomy.prevalencePeriod starts before or during Patient.measurementPeriod)
    ///  or exists ([Diagnosis: "Unilateral Mastectomy, Unspecified Laterality"] UnilateralMastectomyUnspecifiedLaterality
    ///             where UnilateralMastectomyUnspecifiedLaterality.prevalencePeriod starts before or during Patient.measurementPeriod
    ///               and UnilateralMastectomyUnspecifiedLaterality.anatomicalLocationSite ~ "Right breast"
    ///       or exists ([Procedure, Performed: "Unilateral Mastectomy, Right"] UnilateralMastectomyRight
    ///                  where UnilateralMastectomyRight.relevantPeriod ends before Patient.measurementPeriod.low)
    ///  or exists ([Diagnosis: "History of bilateral mastectomy"] HistoryOfBilateralmastectomy
    ///             where HistoryOfBilateralmastectomy.prevalencePeriod starts before or during Patient.measurementPeriod)
    ///
    ///  or exists ([Procedure, Performed: "Bilateral Mastectomy"] BilateralMastectomy
    ///             where BilateralMastectomy.relevantPeriod ends before Patient.measurementPeriod.low)//Ends before - * Note - can't run into outer edges, ends on or before

    ///   or Patient.LongTermCarePeriods - gen LongtermCare RelatedEvtPeterval (Intervals.Merge(Patient.LongTermCarePeriods) collapse by overlapping or meeting periods)
    ///   or Patient.HasLongTermCareNinetyDaysorLonger            
    ///   or exists ([Encounter: "Hospice care ambulatory"] HospiceCareAmbulatory
    ///             where HospiceCareAmbulatory.principalDiagnosis in "Advanced Illness Value Set"
    ///               and HospiceCareAmbulatory.principalDiagnosis in "Frailty Diagnosis Value Set"
    ///               and HospiceCareAmbulatory.dischargeDispositionCode  in "Discharge to Healthcare Facility for Hospice Care (procedure)"
    ///             )
    ///   or Patient.PalliativeCare8764.hasPalliativecare  //Interactions
    ///   or Patient.Device: "Frailty Device")
    ///   or Patient."Has Hospice"
    /// )
    /// </summary>
    public override void DenominatorExclusion(
      CQMObjectModel.Core.MeasureSubject subject,
      CQMObjectModel.Core.PatientRoot patient,
      CQMObjectModel.Core.MeasurementPeriod period,
      CQMObjectModel.Core.LogicResult result
    )
    {
      // The left side counts as removed when there is a status-post-left diagnosis, an
      // unspecified-laterality diagnosis whose target site is the left code, or a left mastectomy
      // procedure. A null TargetSiteCode yields null from ?. and never equals the left code.
      bool leftMastectomyBeforePeriod = patient.Diagnosis.Any(pa => pa.StartsBeforeEnd(period)
        && (pa.ActivityCode.ValueSets.Contains(Diagnosis_StatusPostLeftMastectomy)
         || (pa.ActivityCode.ValueSets.Contains(Diagnosis_UnilateralMastectomyUnspecifiedLaterality)
             && pa.TargetSiteCode?.Code == AnatomicalLocationSiteLeft)))
        || patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_UnilateralMastectomyLeft)
             && pp.EndsBeforeEnd (period));

      // This mirrors the left-side check with the right-side value sets and site code. A diagnosis
      // with no target site counts for neither side.
      bool rightMastectomyBeforePeriod = patient.Diagnosis.Any(pa => pa.StartsBeforeEnd(period)
        && (pa.ActivityCode.ValueSets.Contains(Diagnosis_StatusPostRightMastectomy)
         || (pa.ActivityCode.ValueSets.Contains(Diagnosis_UnilateralMastectomyUnspecifiedLaterality)
             && pa.TargetSiteCode?.Code == AnatomicalLocationSiteRight)))
        || patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_UnilateralMastectomyRight)
             && pp.EndsBeforeEnd (period));

      // A history-of-bilateral-mastectomy diagnosis on its own is enough to exclude.
      bool historyOfBilateralMastecomyExcl = patient.Diagnosis.Any(pa => pa.StartsBeforeEnd(period)
        && pa.ActivityCode.ValueSets.Contains(Diagnosis_Historyofbilateralmastectomy));

      // A bilateral mastectomy procedure on its own is enough to exclude, with no side-by-side
      // check needed.
      bool procedureBilateralMastectomyExcl =  patient.ProceduresPerformed.Any(pa => pa.EndsBeforeEnd(period) 
        && pa.ActivityCode.ValueSets.Contains(ProcedurePerformed_BilateralMastectomy));
         
      // Unilateral evidence excludes only when both sides are present, for example a left
      // procedure plus a right diagnosis. One side alone does not exclude. Any other condition is
      // sufficient by itself.
      if (   (leftMastectomyBeforePeriod && rightMastectomyBeforePeriod) 
         || historyOfBilateralMastecomyExcl
         || procedureBilateralMastectomyExcl
         

         || patient.HasHospice(period) // Using the same excl as 122
         || patient.FrailtyLTIAdvancedIllnessFrailtyExclusionNotIncludingOverAge80(period)
         || patient.FrailtyLTILongTermCarePeriodsLongerThan90ConsecutiveDays(period)
         || patient.PalliativeCareInPeriod(period) // Using the same excl as 122
        )
      {
        result.SetDenominatorExclusion(1);
      }
    }

    /// <summary>
    /// Numerator
    /// (
    ///   exists ([DiagnosticStudyPerformed: "Mammography"] Mammography
    ///   where Mammography.relevantPeriod during Interval[(year of start of Patient.measurementPeriod - 2) years, end of Patient.measurementPeriod]
    ///         and Mammography.relevantPeriod ends 27 months or less before or on end of Patient.measurementPeriod)
    /// )
    /// </summary>
    public override void Numerator(
      CQMObjectModel.Core.MeasureSubject subject,
      CQMObjectModel.Core.PatientRoot patient,
      CQMObjectModel.Core.MeasurementPeriod period,
      CQMObjectModel.Core.LogicResult result
    )
    {
      // Any mammography passing EndsBeforeEnd with a 27-month window from the period's high bound
      // meets the numerator. No result value is checked, unlike the lab tests in CMS124. For
      // example, with a period ending at the end of December, 27 months back reaches roughly the
      // start of October two years earlier.
      if (patient.DiagnosticStudyPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(DiagnosticStudyPerformed_Mammography)
        && ip.EndsBeforeEnd(period, TemporalUnit.Month, TemporalBound.High, 27)))
      {
       result.SetNumerator(1);
      }
    }
  }
}
