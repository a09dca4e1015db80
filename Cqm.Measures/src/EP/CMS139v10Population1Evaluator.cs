/*
 * Assigns each patient the population, denominator-exclusion and numerator flags for a
 * fall-screening measure. It matches the patient's encounters and assessments against value set
 * identifiers, within the measurement period. Each override reads the patient record and the
 * period, and it sets a flag of 1 on the LogicResult only when its own condition holds. Otherwise
 * it leaves the result untouched. The three checks do not read one another's outcome, and this
 * class does not combine them.
 */
using Cqm.Measures.EP;
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
  /// <summary>
  /// Population for patients aged 65 or over with a qualifying visit in the period, screened for
  /// fall risk.
  /// </summary>
  public class CMS139v10Population1Evaluator : LogicEvaluator
  {
    #region Encounter Performed ValueSets
    /// <summary>
    /// Value set identifiers for qualifying encounters. PatientPopulation uses every one of them,
    /// and an encounter qualifies if its ActivityCode belongs to any of them.
    /// </summary>
    private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
    private const string EncounterPerformed_AudiologyVisit = "2.16.840.1.113883.3.464.1003.101.12.1066";
    private const string EncounterPerformed_CareServicesLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
    private const string EncounterPerformed_DischargeServicesNursingFacility = "2.16.840.1.113883.3.464.1003.101.12.1013";
    private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
    private const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";
    private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    private const string EncounterPerformed_OphthalmologicalServices = "2.16.840.1.113883.3.526.3.1285";
    private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18Up = "2.16.840.1.113883.3.464.1003.101.12.1025";
    private const string EncounterPerformed_PreventiveCareServicesndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
    private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18Up = "2.16.840.1.113883.3.464.1003.101.12.1023";
    private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
    private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
    #endregion

    /// <summary>
    /// Only assessments whose code falls in this value set can satisfy the numerator.
    /// </summary>
    private const string AssessmentPerformed_FallScreening = "2.16.840.1.113883.3.464.1003.118.12.1028";

    public CMS139v10Population1Evaluator() : base()
    {
      // Label for this evaluator, set on the base class.
      Name = "Population1";
    }

    /// <summary>
    /// Computes both tests before combining them. Any stops at the first matching encounter and
    /// returns false when there are no encounters, so an encounter in several listed value sets
    /// still counts once.
    /// </summary>
    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, Models.Core.MeasurementPeriod period, Models.Core.LogicResult result)
    {
      // True when the patient is at least 65 at the start of the period, so 65 itself qualifies
      // despite the name.
      var ageAbove65 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 65, true);
      // One qualifying encounter in the period is enough, unlike the two-visit rule in the tobacco
      // measure.
      var visit = patient.EncountersPerformed.Any(enc => enc.During(period) &&
        (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                       enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesNursingFacility) ||
                       enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesndividualCounseling) ||
                       enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) ||
                       enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesLongTermResidentialFacility) ||
                       enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                       enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18Up) ||
                       enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18Up) ||
                       enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) ||
                       enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AudiologyVisit) ||
                       enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OphthalmologicalServices) ||
                       enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                       enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)));


      // For example, a patient aged 65 at period start with a telephone visit inside the period
      // gets 1. The same patient whose only office visit fell before the period gets nothing set.
      if (ageAbove65 && visit)
      {
        result.SetPatientPopulation(1);
      }
    }

    /// <summary>
    /// Like the other overrides, this sets 1 or nothing, never 0. Whether hospice applies is
    /// decided entirely by HasHospice.
    /// </summary>
    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
      // Hospice care during the period removes the patient from the denominator even if a
      // screening is recorded.
      if (patient.HasHospice(period))
        result.SetDenominatorExclusion(1);
    }

    /// <summary>
    /// Records with Negation set are skipped, so a screening documented as not performed does not
    /// satisfy the numerator.
    /// </summary>
    public override void Numerator(MeasureSubject subject, PatientRoot patient, Models.Core.MeasurementPeriod period, Models.Core.LogicResult result)
    {
      // Any fall screening done in the period counts; unlike the tobacco screening, the result
      // is not checked.
      var nfCare = patient.AssessmentPerformed.Any(rca =>
                                                      !rca.Negation &&
                                                      rca.During(period) &&
                                                      rca.ActivityCode.ValueSets.Contains(AssessmentPerformed_FallScreening));
      if (nfCare)
      {
        // A patient without a matching screening gets no numerator value at all rather than an
        // explicit 0.
        result.SetNumerator(1);
      }
    }
  }
}
