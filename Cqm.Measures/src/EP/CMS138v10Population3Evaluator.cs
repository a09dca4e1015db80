/*
 * Decides for one patient whether they fall in this measure's third population, and within it the
 * numerator and the denominator exception. It does this by matching coded encounters, assessments,
 * interventions, medications and diagnoses against value set identifiers held in constants.
 * PatientPopulation needs the age check and qualifying encounters during the period. Numerator
 * picks the latest tobacco screening that has a coded result and records it in result.Results
 * under a user or non-user key. It then counts non-users, and users who had counseling or
 * pharmacotherapy. DenominatorException reads that user entry back, so it relies on Numerator
 * having run first on the same result.
 */
using Cqm.Measures.EP;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
  /// <summary>
  /// Each override reports its outcome only by setting flags on the LogicResult passed in; nothing
  /// is returned.
  /// </summary>
  public class CMS138v10Population3Evaluator : LogicEvaluator
  {
    protected const string Diagnosis_LimitedLifeExpentancy = "2.16.840.1.113883.3.526.3.1259";

    #region Encounter Performed ValueSets
    private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
    /// <summary>
    /// Unlike the other encounter constants, this one and the next are codes compared directly
    /// against ActivityCode.Code, not value set identifiers looked up in ValueSets.
    /// </summary>
    private const string EncounterPerformed_HealthBehavioralAssessmentInterventionIndividual = "96158";
    private const string EncounterPerformed_HealthBehavioralAssessmentReassessment = "96156";
    private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
    private const string EncounterPerformed_OccupationalTherapyEvaluation = "2.16.840.1.113883.3.526.3.1011";
    private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    private const string EncounterPerformed_OpthalmologicalServices = "2.16.840.1.113883.3.526.3.1285";
    private const string EncounterPerformed_PhysicalTherapyEvaluation = "2.16.840.1.113883.3.526.3.1022";
    private const string EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1025";
    private const string EncounterPerformed_PreventiveCareServices_GroupCounseling = "2.16.840.1.113883.3.464.1003.101.12.1027";
    private const string EncounterPerformed_PreventiveCareServices_Other = "2.16.840.1.113883.3.464.1003.101.12.1030";
    private const string EncounterPerformed_PreventiveCareServices_IndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
    private const string EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1023";
    private const string EncounterPerformed_PsychVisit_DiagnosticEvaluation = "2.16.840.1.113883.3.526.3.1492";
    private const string EncounterPerformed_PsychVisit_Psychotherapy = "2.16.840.1.113883.3.526.3.1496";
    private const string EncounterPerformed_Psychoanalysis = "2.16.840.1.113883.3.526.3.1141";
    private const string EncounterPerformed_SpeechHearingEvaluation = "2.16.840.1.113883.3.526.3.1530";
    private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
    private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
    #endregion

    protected const string InterventionPerformed_TobaccoUseCessationCounseling = "2.16.840.1.113883.3.526.3.509";
    protected const string Medication_TobaccoUseCessationPharmacotherapy = "2.16.840.1.113883.3.526.3.1190";
    protected const string Result_TobaccoNonUser = "2.16.840.1.113883.3.526.3.1189";
    protected const string Result_TobaccoUser = "2.16.840.1.113883.3.526.3.1170";

    protected const string Notdone_MedicalReason = "2.16.840.1.113883.3.526.3.1007";
    protected const string AssessmentPerformed_TobaccoUseScreening = "2.16.840.1.113883.3.526.3.1278";
    /// <summary>
    /// Keys into result.Results; nameof makes each key's value equal its own name. Numerator writes
    /// both, and DenominatorException reads the user key.
    /// </summary>
    protected const string TobaccoUseScreeningNonUser = nameof(TobaccoUseScreeningNonUser);
    protected const string TobaccoUseScreeningUser = nameof(TobaccoUseScreeningUser);

    public CMS138v10Population3Evaluator() : base()
    {
      Name = "Population3";
    }

    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, Models.Core.MeasurementPeriod period, Models.Core.LogicResult result)
    {
      // Compares birth against the start of the measurement period with an 18-year offset; only
      // when this is true do the encounter counts below matter.
      var ageAtLeast18 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true);

      // Counts matching encounters rather than testing for one, because two are needed. The
      // conditions are joined by ||, so an encounter matching several codes or value sets still
      // counts once. Despite the variable name, it covers office, therapy, psych, home health,
      // online and telephone visits.
      var telephoneVisit = patient.EncountersPerformed.Count(enc => enc.During(period) &&
      (enc.ActivityCode.Code == EncounterPerformed_HealthBehavioralAssessmentInterventionIndividual ||
      enc.ActivityCode.Code == EncounterPerformed_HealthBehavioralAssessmentReassessment ||
          enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
          enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OccupationalTherapyEvaluation) ||
          enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
          enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OpthalmologicalServices) ||
          enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PhysicalTherapyEvaluation) ||
          enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisit_DiagnosticEvaluation) ||
          enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisit_Psychotherapy) ||
          enc.ActivityCode.ValueSets.Contains(EncounterPerformed_Psychoanalysis) ||
          enc.ActivityCode.ValueSets.Contains(EncounterPerformed_SpeechHearingEvaluation) ||
          enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
          enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)));

      // A single preventive or wellness encounter during the period is enough on its own.
      var preventiveVisit = patient.EncountersPerformed.Count(enc => enc.During(period) &&
            (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) ||
            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up) ||
            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_GroupCounseling) ||
            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_Other) ||
            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_IndividualCounseling) ||
            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up)));

      if (ageAtLeast18)
      {
        // Example: two telephone visits and no preventive visit give 2 >= 2, so the patient is in.
        // One office visit with no preventive visit meets neither condition and leaves the
        // population unset.
        if (telephoneVisit >= 2
            || preventiveVisit >= 1)
        {
          result.SetPatientPopulation(1);
        }
      }
    }

    public override void Numerator(MeasureSubject subject, PatientRoot patient, Models.Core.MeasurementPeriod period, Models.Core.LogicResult result)
    {
      // Negated screenings and screenings without a coded result are dropped before choosing the
      // latest by EffectiveTime.Low. A later screening with no result therefore cannot hide an
      // earlier one that has a result.
      var mostRecentSmokingScreening = patient.AssessmentPerformed
              .Where(ap => !ap.Negation &&
                ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_TobaccoUseScreening) &&
                ap.During(period) &&
                ap.Result?.Code != null)
              .MostRecent(mr => mr.EffectiveTime.Low);

      // Null when no screening qualified; in that case neither key is added and the numerator
      // stays unset.
      if (mostRecentSmokingScreening?.Result?.Code != null)
      {
        // Non-user is tested first, so a result code found in both value sets is recorded only as
        // non-user.
        if (mostRecentSmokingScreening.Result.Code.ValueSets.Contains(Result_TobaccoNonUser))
        {
          result.Results.Add(TobaccoUseScreeningNonUser, new List<ResultActivityRef> { mostRecentSmokingScreening });
        }
        else if (mostRecentSmokingScreening.Result.Code.ValueSets.Contains(Result_TobaccoUser))
        {
          result.Results.Add(TobaccoUseScreeningUser, new List<ResultActivityRef> { mostRecentSmokingScreening });
        }
      }

      // Reads back the entry just stored; it is non-null only when the latest screening gave a
      // tobacco user result.
      var actualFollowUp = result.Results.ContainsKey(TobaccoUseScreeningUser) ?
          result.Results[TobaccoUseScreeningUser].FirstOrDefault() :
          null;



      // A non-user result on the latest screening satisfies the numerator with no follow-up
      // needed.
      if ((result.Results.ContainsKey(TobaccoUseScreeningNonUser) ? result.Results[TobaccoUseScreeningNonUser].FirstOrDefault() : null) != null)
      {
        result.SetNumerator(1);
      }

      // A user also needs at least one non-negated follow-up. That can be counseling during the
      // period, a cessation medication in MedicationsActive matched by OverlapsAfter, or one in
      // MedicationsOrdered starting during the period.
      if (actualFollowUp != null)
      {
        var cessationCounseling = patient.InterventionPerformed.Any(ip => ip.NegationReason == null &&
                                                                          ip.ActivityCode.ValueSets.Contains(InterventionPerformed_TobaccoUseCessationCounseling) &&
                                                                          ip.During(period));

        var ordeMedicationTobacco = patient.MedicationsActive.Any(ip => ip.NegationReason == null &&
                                                                          ip.ActivityCode.ValueSets.Contains(Medication_TobaccoUseCessationPharmacotherapy) &&
                                                                          ip.OverlapsAfter(period));

        var activeMedicationTobacco = patient.MedicationsOrdered.Any(ip => ip.NegationReason == null &&
                                                                          ip.ActivityCode.ValueSets.Contains(Medication_TobaccoUseCessationPharmacotherapy) &&
                                                                          ip.StartsDuring(period));

        if (cessationCounseling || ordeMedicationTobacco || activeMedicationTobacco)
        {

          result.SetNumerator(1);

        }
      }
    }

    /// <summary>
    /// If Numerator has not already stored the user key in this result, tobaccoScreeningUser is
    /// null. Then only limited life expectancy or a medically excused screening can set the
    /// exception.
    /// </summary>
    public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
      var tobaccoScreeningUser = result.Results.ContainsKey(TobaccoUseScreeningUser) ? result.Results[TobaccoUseScreeningUser].FirstOrDefault() : null;

      // Diagnoses are not checked for negation here, unlike the assessments and interventions.
      var limitedLifeExpectancy = patient.Diagnosis.Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_LimitedLifeExpentancy) && pa.OverlapsAfter(period));

      // Only negated screenings count, and only when the negation reason code falls in the
      // medical-reason value set. The null checks skip negations that have no coded reason.
      var notDoneDueToMedicalReason =
          patient.AssessmentPerformed.Any(rca => rca.Negation && rca.ActivityCode.ValueSets.Contains(AssessmentPerformed_TobaccoUseScreening) &&
                                                 rca.StartsDuring(period) && rca.NegationReason?.ReasonCode != null &&
                                                 rca.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason));

      // These two conditions apply to every patient; the refusal checks below apply only when the
      // latest screening recorded tobacco use.
      if (limitedLifeExpectancy || notDoneDueToMedicalReason)
      {
        result.SetDenominatorException(1);
      }
      else if (tobaccoScreeningUser != null)
      {
        // Refused counseling comes from InterventionPerformedRefusals. The medication check
        // instead uses MedicationsOrdered, where a medical-reason NegationReason is what marks an
        // order as not done.
        var interventionRefusal = patient.InterventionPerformedRefusals.Any(ip => ip.NegationReason?.ReasonCode != null &&
                                                                              ip.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason) &&
                                                                              ip.ActivityCode.ValueSets.Contains(InterventionPerformed_TobaccoUseCessationCounseling) &&
                                                                              ip.StartsDuring(period));
        var ordeMedicationRefusal = patient.MedicationsOrdered.Any(ip => ip.NegationReason?.ReasonCode != null &&
                                                                      ip.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason) &&
                                                                      ip.ActivityCode.ValueSets.Contains(Medication_TobaccoUseCessationPharmacotherapy) &&
                                                                              ip.StartsDuring(period));

        if (interventionRefusal || ordeMedicationRefusal)
        {
          result.SetDenominatorException(1);
        }
      }

    }
  }
}
