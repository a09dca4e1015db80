/*
 * Scores a patient's qualifying inpatient encounters against nutrition-screening, assessment,
 * diagnosis and care-plan records. PatientPopulation runs first: it picks the qualifying
 * encounters, creates a fresh CMS986v4Query, hands the encounters to it and reports their count.
 * The query then derives encounter lists by matching the patient's records to each encounter's
 * hospitalization-with-observation window, fetching each list through GetOrBuild under its
 * property name. Some lists are built from others. MeasureObservation1 to 4 combine list
 * memberships into a 0 or 1 score for one encounter, or for the patient when any encounter scores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EH {

  public abstract class CMS986v4PopulationBase : LogicEvaluator {
    /// <summary>
    /// Value-set identifiers that the filters pass to HasActivity and HasResult to pick matching
    /// encounters, assessments, diagnoses, interventions and results; renaming one only changes the
    /// constant name.
    /// </summary>
    protected const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
    protected const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
    protected const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
    protected const string Diagnosis_MalnutritionDiagnosis = "2.16.840.1.113762.1.4.1095.55";
    protected const string AssessmentPerformed_MalnutritionRiskScreening = "2.16.840.1.113762.1.4.1095.92";
    protected const string AssessmentPerformed_NutritionAssessment = "2.16.840.1.113762.1.4.1095.21";
    protected const string Status_NutritionAssessment_ModeratelyMalnourished = "2.16.840.1.113762.1.4.1095.47";
    protected const string Status_NutritionAssessment_NotMildlyMalnourished = "2.16.840.1.113762.1.4.1095.96";
    protected const string Status_NutritionAssessment_SeverelyMalnourished = "2.16.840.1.113762.1.4.1095.43";
    protected const string InterventionOrder_HospitalDietitianReferral = "2.16.840.1.113762.1.4.1095.91";
    protected const string InterventionPerformed_NutritionCarePlan = "2.16.840.1.113762.1.4.1095.93";
    protected const string Result_MalnutritionScreeningAtRisk = "2.16.840.1.113762.1.4.1095.89";
    protected const string Result_MalnutritionScreeningNotAtRisk = "2.16.840.1.113762.1.4.1095.34";

    /// <summary>
    /// Replaced on every PatientPopulation call, so derived classes must read it only after that
    /// call for the same patient.
    /// </summary>
    protected CMS986v4Query Query;

    /// <summary>
    /// Keeps an encounter only if all four checks hold: inpatient activity, age at the encounter of
    /// at least 65 (exactly 65 passes), the LengthOfStay check with these arguments, and falling
    /// during the period.
    /// </summary>
    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result) {
      Query = new CMS986v4Query(patient, period);

      var initialPopulation = patient.EncountersPerformed
        .Where(enc => enc.HasActivity(EncounterPerformed_EncounterInpatient)
          && patient.AgeAtStart(enc) >= 65
          && enc.LengthOfStay(1, TemporalBound.High, true)
          && enc.During(period))
        .ToList();
      
      // With no qualifying encounter nothing is reported and SetInitialPopulation is not called,
      // so the new query has no initial population set.
      if (initialPopulation.Count > 0) {
        Query.SetInitialPopulation(initialPopulation);
        // Both populations take the encounter count, so a patient with two qualifying stays
        // reports 2 for each.
        result.SetPatientPopulation(initialPopulation.Count);
        result.SetMeasurePopulation(initialPopulation.Count);
      }
    }

    /// <summary>
    /// Every builder below filters InitialPopulation, so each list is a subset of the encounters
    /// passed to SetInitialPopulation and keeps their order.
    /// </summary>
    protected class CMS986v4Query : EncounterQuery {
      public CMS986v4Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period) { }

      /// <summary>
      /// Each list property follows one pattern: GetOrBuild receives the builder and a name
      /// matching the property. Builders call other list properties while building, so their
      /// dependencies must stay acyclic.
      /// </summary>
      public List<EncounterRef> EncounterWithHospitalDietitianReferral {
        get { 
          return GetOrBuild(_buildEncounterWithHospitalDietitianReferral, "EncounterWithHospitalDietitianReferral");
        }
      }

      public List<EncounterRef> EncounterWithMalnutritionDiagnosis {
        get { 
          return GetOrBuild(_buildEncounterWithMalnutritionDiagnosis, "EncounterWithMalnutritionDiagnosis");
        }
      }

      public List<EncounterRef> EncounterWithMalnutritionNotAtRiskResultAndWithoutHospitalDietitianReferral {
        get { 
          return GetOrBuild(_buildEncounterWithMalnutritionNotAtRiskResultAndWithoutHospitalDietitianReferral, "EncounterWithMalnutritionNotAtRiskResultAndWithoutHospitalDietitianReferral");
        }
      }

      public List<EncounterRef> EncounterWithMalnutritionRiskScreeningAndIdentifiedResultOrWithHospitalDietitianReferral {
        get { 
          return GetOrBuild(_buildEncounterWithMalnutritionRiskScreeningAndIdentifiedResultOrWithHospitalDietitianReferral, "EncounterWithMalnutritionRiskScreeningAndIdentifiedResultOrWithHospitalDietitianReferral");
        }
      }

      public List<EncounterRef> EncounterWithMalnutritionScreeningAtRiskResult {
        get { 
          return GetOrBuild(_buildEncounterWithMalnutritionScreeningAtRiskResult, "EncounterWithMalnutritionScreeningAtRiskResult");
        }
      }

      public List<EncounterRef> EncounterWithMalnutritionScreeningNotAtRiskResult {
        get { 
          return GetOrBuild(_buildEncounterWithMalnutritionScreeningNotAtRiskResult, "EncounterWithMalnutritionScreeningNotAtRiskResult");
        }
      }

      public List<EncounterRef> EncounterWithNutritionAssessmentAndIdentifiedStatus {
        get { 
          return GetOrBuild(_buildEncounterWithNutritionAssessmentAndIdentifiedStatus, "EncounterWithNutritionAssessmentAndIdentifiedStatus");
        }
      }

      public List<EncounterRef> EncounterWithNutritionAssessmentStatusFindingOfModeratelyMalnourished {
        get { 
          return GetOrBuild(_buildEncounterWithNutritionAssessmentStatusFindingOfModeratelyMalnourished, "EncounterWithNutritionAssessmentStatusFindingOfModeratelyMalnourished");
        }
      }

      public List<EncounterRef> EncounterWithNutritionAssessmentStatusFindingOfSeverelyMalnourished {
        get { 
          return GetOrBuild(_buildEncounterWithNutritionAssessmentStatusFindingOfSeverelyMalnourished, "EncounterWithNutritionAssessmentStatusFindingOfSeverelyMalnourished");
        }
      }

      public List<EncounterRef> EncounterWithNutritionAssessmentStatusNotOrMildlyMalnourished {
        get { 
          return GetOrBuild(_buildEncounterWithNutritionAssessmentStatusNotOrMildlyMalnourished, "EncounterWithNutritionAssessmentStatusNotOrMildlyMalnourished");
        }
      }

      public List<EncounterRef> EncounterWithNutritionCarePlan {
        get { 
          return GetOrBuild(_buildEncounterWithNutritionCarePlan, "EncounterWithNutritionCarePlan");
        }
      }

      /// <summary>
      /// Patient-level score: returns 1 as soon as one encounter in _encounters scores, and 0 when
      /// none does or the collection is empty.
      /// </summary>
      public float MeasureObservation1() {
        foreach (EncounterRef enc in _encounters) {
          if (MeasureObservation1(enc) != 0.0f) {
            return 1.0f;
          }
        }
        return 0.0f;
      }

      /// <summary>
      /// Because &amp;&amp; binds tighter than ||, this reads as screening list AND (not-at-risk OR
      /// at-risk), OR referral. An encounter with only a dietitian referral scores 1; one with a
      /// screening that has an at-risk result is in both the screening and at-risk lists and also
      /// scores 1.
      /// </summary>
      public float MeasureObservation1(EncounterRef enc) {
        return (EncounterWithMalnutritionRiskScreeningAndIdentifiedResultOrWithHospitalDietitianReferral.Contains(enc)
          && (EncounterWithMalnutritionScreeningNotAtRiskResult.Contains(enc)
          || EncounterWithMalnutritionScreeningAtRiskResult.Contains(enc))
          || EncounterWithHospitalDietitianReferral.Contains(enc))
          ? 1 : 0;
      }

      /// <summary>
      /// Encounters screened not-at-risk without a referral score 0 before any other check.
      /// </summary>
      public float MeasureObservation2(EncounterRef enc) {
        if (EncounterWithMalnutritionNotAtRiskResultAndWithoutHospitalDietitianReferral.Contains(enc)) {
          return 0.0f;
        }
        // Needs an assessment with an identified status, one of the three status findings, and
        // either an at-risk screening or a referral. For example, a referral plus a
        // severely-malnourished assessment in the same window scores 1.
        return (EncounterWithNutritionAssessmentAndIdentifiedStatus.Contains(enc)
          && (EncounterWithNutritionAssessmentStatusNotOrMildlyMalnourished.Contains(enc)
          || EncounterWithNutritionAssessmentStatusFindingOfModeratelyMalnourished.Contains(enc)
          || EncounterWithNutritionAssessmentStatusFindingOfSeverelyMalnourished.Contains(enc))
          && (EncounterWithMalnutritionRiskScreeningAndIdentifiedResultOrWithHospitalDietitianReferral.Contains(enc)
          && EncounterWithMalnutritionScreeningAtRiskResult.Contains(enc)
          || EncounterWithHospitalDietitianReferral.Contains(enc)))
          ? 1 : 0;
      }

      /// <summary>
      /// Same any-encounter rule as the first patient-level score, applied to the second
      /// per-encounter score.
      /// </summary>
      public float MeasureObservation2() {
        foreach (EncounterRef enc in _encounters) {
          if (MeasureObservation2(enc) != 0.0f) {
            return 1.0f;
          }
        }
        return 0.0f;
      }

      /// <summary>
      /// The exclusions are checked first, so an encounter that has both a mild and a severe
      /// assessment still scores 0.
      /// </summary>
      public float MeasureObservation3(EncounterRef enc) {
        if (EncounterWithMalnutritionNotAtRiskResultAndWithoutHospitalDietitianReferral.Contains(enc)
          || EncounterWithNutritionAssessmentStatusNotOrMildlyMalnourished.Contains(enc)) {
          return 0.0f;
        }
        // Needs a malnutrition diagnosis and an identified-status assessment whose finding is
        // moderate or severe.
        return (EncounterWithMalnutritionDiagnosis.Contains(enc)
          && EncounterWithNutritionAssessmentAndIdentifiedStatus.Contains(enc)
          && (EncounterWithNutritionAssessmentStatusFindingOfModeratelyMalnourished.Contains(enc)
          || EncounterWithNutritionAssessmentStatusFindingOfSeverelyMalnourished.Contains(enc)))
          ? 1 : 0;
      }

      /// <summary>
      /// Returns 1 at the first encounter whose third score is non-zero.
      /// </summary>
      public float MeasureObservation3() {
        foreach (EncounterRef enc in _encounters) {
          if (MeasureObservation3(enc) != 0.0f) {
            return 1.0f;
          }
        }
        return 0.0f;
      }

      /// <summary>
      /// Same exclusions and status rule as the third score, but a nutrition care plan replaces the
      /// diagnosis.
      /// </summary>
      public float MeasureObservation4(EncounterRef enc) {
        if (EncounterWithMalnutritionNotAtRiskResultAndWithoutHospitalDietitianReferral.Contains(enc)
          || EncounterWithNutritionAssessmentStatusNotOrMildlyMalnourished.Contains(enc)) {
          return 0.0f;
        }
        return (EncounterWithNutritionCarePlan.Contains(enc)
          && EncounterWithNutritionAssessmentAndIdentifiedStatus.Contains(enc)
          && (EncounterWithNutritionAssessmentStatusFindingOfModeratelyMalnourished.Contains(enc)
          || EncounterWithNutritionAssessmentStatusFindingOfSeverelyMalnourished.Contains(enc)))
          ? 1 : 0;
      }

      /// <summary>
      /// Returns 1 at the first encounter whose fourth score is non-zero, otherwise 0.
      /// </summary>
      public float MeasureObservation4() {
        foreach (EncounterRef enc in _encounters) {
          if (MeasureObservation4(enc) != 0.0f) {
            return 1.0f;
          }
        }
        return 0.0f;
      }

      /// <summary>
      /// An encounter qualifies when any dietitian-referral order starts during its
      /// hospitalization-with-observation window.
      /// </summary>
      private List<EncounterRef> _buildEncounterWithHospitalDietitianReferral() {
        var result = new List<EncounterRef>();

        result.AddRange(InitialPopulation.Where(enc =>
          _patient.InterventionOrders.Any(io => io.HasActivity(InterventionOrder_HospitalDietitianReferral) && io.StartsDuring(_patient.HospitalizationWithObservation(enc)))
        ));

        return result;
      }

      /// <summary>
      /// Diagnoses use Overlaps rather than StartsDuring, so a diagnosis that began before
      /// admission still counts if its interval reaches into the window.
      /// </summary>
      private List<EncounterRef> _buildEncounterWithMalnutritionDiagnosis() {
        var result = new List<EncounterRef>();

        result.AddRange(InitialPopulation.Where(enc =>
          _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_MalnutritionDiagnosis) && d.Overlaps(_patient.HospitalizationWithObservation(enc)))
        ));

        return result;
      }

      /// <summary>
      /// The screening record here is matched by activity alone; the timing and not-at-risk result
      /// come from the not-at-risk list, and encounters in the referral list are removed.
      /// </summary>
      private List<EncounterRef> _buildEncounterWithMalnutritionNotAtRiskResultAndWithoutHospitalDietitianReferral() {
        var result = new List<EncounterRef>();

        result.AddRange(InitialPopulation.Where(enc =>
          _patient.AssessmentPerformed.Any(ap =>
            ap.HasActivity(AssessmentPerformed_MalnutritionRiskScreening)
            && EncounterWithMalnutritionScreeningNotAtRiskResult.Contains(enc)
            && !EncounterWithHospitalDietitianReferral.Contains(enc)
          )
        ));

        return result;
      }

      /// <summary>
      /// Needs a risk screening starting in the window. It counts when its result is at-risk or
      /// not-at-risk, or when the encounter has a referral; a screening is still required in that
      /// case.
      /// </summary>
      private List<EncounterRef> _buildEncounterWithMalnutritionRiskScreeningAndIdentifiedResultOrWithHospitalDietitianReferral() {
        var result = new List<EncounterRef>();

        result.AddRange(InitialPopulation.Where(enc =>
          _patient.AssessmentPerformed.Any(ap =>
            ap.HasActivity(AssessmentPerformed_MalnutritionRiskScreening)
            && ap.StartsDuring(_patient.HospitalizationWithObservation(enc))
            && (ap.HasResult(Result_MalnutritionScreeningAtRisk, Result_MalnutritionScreeningNotAtRisk)
            || EncounterWithHospitalDietitianReferral.Contains(enc))
          )
        ));

        return result;
      }

      /// <summary>
      /// Excludes encounters already in the not-at-risk list, so an encounter with both results
      /// counts only as not-at-risk.
      /// </summary>
      private List<EncounterRef> _buildEncounterWithMalnutritionScreeningAtRiskResult() {
        var result = new List<EncounterRef>();

        result.AddRange(InitialPopulation.Where(enc =>
          _patient.AssessmentPerformed.Any(ap =>
            ap.HasActivity(AssessmentPerformed_MalnutritionRiskScreening)
            && ap.StartsDuring(_patient.HospitalizationWithObservation(enc))
            && ap.HasResult(Result_MalnutritionScreeningAtRisk)
            && !EncounterWithMalnutritionScreeningNotAtRiskResult.Contains(enc)
          )
        ));

        return result;
      }

      /// <summary>
      /// Not-at-risk result of a screening that starts in the window; the at-risk and
      /// not-at-risk-without-referral lists depend on this one.
      /// </summary>
      private List<EncounterRef> _buildEncounterWithMalnutritionScreeningNotAtRiskResult() {
        var result = new List<EncounterRef>();

        result.AddRange(InitialPopulation.Where(enc =>
          _patient.AssessmentPerformed.Any(ap =>
            ap.HasActivity(AssessmentPerformed_MalnutritionRiskScreening)
            && ap.StartsDuring(_patient.HospitalizationWithObservation(enc))
            && ap.HasResult(Result_MalnutritionScreeningNotAtRisk)
          )
        ));

        return result;
      }

      /// <summary>
      /// Needs a nutrition assessment in the window with any of the three status results, and the
      /// encounter must be screened at-risk or have a referral.
      /// </summary>
      private List<EncounterRef> _buildEncounterWithNutritionAssessmentAndIdentifiedStatus() {
        var result = new List<EncounterRef>();

        result.AddRange(InitialPopulation.Where(enc =>
          _patient.AssessmentPerformed.Any(ap =>
            ap.HasActivity(AssessmentPerformed_NutritionAssessment)
            && ap.StartsDuring(_patient.HospitalizationWithObservation(enc))
            && ap.HasResult(Status_NutritionAssessment_NotMildlyMalnourished, Status_NutritionAssessment_ModeratelyMalnourished, Status_NutritionAssessment_SeverelyMalnourished)
            && (EncounterWithMalnutritionScreeningAtRiskResult.Contains(enc) || EncounterWithHospitalDietitianReferral.Contains(enc))
          )
        ));

        return result;
      }

      /// <summary>
      /// Moderately-malnourished finding from a nutrition assessment in the window, with no
      /// screening or referral requirement.
      /// </summary>
      private List<EncounterRef> _buildEncounterWithNutritionAssessmentStatusFindingOfModeratelyMalnourished() {
        var result = new List<EncounterRef>();

        result.AddRange(InitialPopulation.Where(enc =>
          _patient.AssessmentPerformed.Any(ap =>
            ap.HasActivity(AssessmentPerformed_NutritionAssessment)
            && ap.StartsDuring(_patient.HospitalizationWithObservation(enc))
            && ap.HasResult(Status_NutritionAssessment_ModeratelyMalnourished)
          )
        ));

        return result;
      }

      /// <summary>
      /// Severely-malnourished finding, matched the same way as the moderate one.
      /// </summary>
      private List<EncounterRef> _buildEncounterWithNutritionAssessmentStatusFindingOfSeverelyMalnourished() {
        var result = new List<EncounterRef>();

        result.AddRange(InitialPopulation.Where(enc =>
          _patient.AssessmentPerformed.Any(ap =>
            ap.HasActivity(AssessmentPerformed_NutritionAssessment)
            && ap.StartsDuring(_patient.HospitalizationWithObservation(enc))
            && ap.HasResult(Status_NutritionAssessment_SeverelyMalnourished)
          )
        ));

        return result;
      }

      /// <summary>
      /// This not-or-mildly finding also counts toward an identified status, and the third and
      /// fourth scores use it as an exclusion.
      /// </summary>
      private List<EncounterRef> _buildEncounterWithNutritionAssessmentStatusNotOrMildlyMalnourished() {
        var result = new List<EncounterRef>();

        result.AddRange(InitialPopulation.Where(enc =>
          _patient.AssessmentPerformed.Any(ap =>
            ap.HasActivity(AssessmentPerformed_NutritionAssessment)
            && ap.StartsDuring(_patient.HospitalizationWithObservation(enc))
            && ap.HasResult(Status_NutritionAssessment_NotMildlyMalnourished)
          )
        ));

        return result;
      }

      /// <summary>
      /// Nutrition care plans are matched from performed interventions that start in the window.
      /// </summary>
      private List<EncounterRef> _buildEncounterWithNutritionCarePlan() {
        var result = new List<EncounterRef>();

        result.AddRange(InitialPopulation.Where(enc =>
          _patient.InterventionPerformed.Any(ip => ip.HasActivity(InterventionPerformed_NutritionCarePlan) && ip.StartsDuring(_patient.HospitalizationWithObservation(enc)))
        ));

        return result;
      }
    }
  }
}
