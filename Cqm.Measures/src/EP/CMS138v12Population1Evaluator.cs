// File: CMS138v12Population1Evaluator.cs
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System.Collections.Generic;
using System.Linq;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Evaluates Population1: patients who pass the age and encounter tests form the initial
    /// population, hospice patients are excluded, and the numerator takes anyone whose latest
    /// tobacco screening in the period has a user or non-user result.
    /// </summary>
    public class CMS138v12Population1Evaluator : LogicEvaluator
    {
        // Valuesets
        protected const string Diagnosis_LimitedLifeExpentancy = "2.16.840.1.113883.3.526.3.1259";
        /// <summary>
        /// Encounter identifiers are matched in two ways. Dotted values are looked up in the
        /// encounter code's ValueSets. Short numeric ones are compared to the code string itself,
        /// as PatientPopulation shows.
        /// </summary>
        private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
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
        private const string EncounterPerformed_PostoperativeFollowupVisit = "99024";
        private const string EncounterPerformed_UnlistedPreventiveMedicineService = "99429";
        protected const string InterventionPerformed_TobaccoUseCessationCounseling = "2.16.840.1.113883.3.526.3.509";
        protected const string Medication_TobaccoUseCessationPharmacotherapy = "2.16.840.1.113883.3.526.3.1190";
        /// <summary>
        /// These result value sets decide which stratification key Numerator files the latest
        /// screening under.
        /// </summary>
        protected const string Result_TobaccoNonUser = "2.16.840.1.113883.3.526.3.1189";
        protected const string Result_TobaccoUser = "2.16.840.1.113883.3.526.3.1170";
        protected const string Notdone_MedicalReason = "2.16.840.1.113883.3.526.3.1007";
        /// <summary>
        /// An assessment's activity code must belong to this value set for Numerator to treat it as
        /// a tobacco screening.
        /// </summary>
        protected const string AssessmentPerformed_TobaccoUseScreening = "2.16.840.1.113883.3.526.3.1278";

        // Stratifications
        protected const string TobaccoUseScreeningNonUser = "TobaccoUseScreeningNonUser";
        /// <summary>
        /// Key for screenings whose result is in the tobacco-user set; the non-user key above is
        /// its counterpart, and both index result.Results.
        /// </summary>
        protected const string TobaccoUseScreeningUser = "TobaccoUseScreeningUser";
        public CMS138v12Population1Evaluator()
        {
            // Name tells this evaluator apart from the other population evaluators registered on
            // the same measure.
            Name = "Population1";
        }
        /// <summary>
        /// Marks the patient as in the initial population when the birth test passes and the period
        /// holds either at least two visits from the first list or at least one preventive-type
        /// visit.
        /// </summary>
        public override void PatientPopulation(Cqm.Models.Core.MeasureSubject subject, Cqm.Models.Core.MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, Cqm.Models.Core.LogicResult result)
        {
            // Because && short-circuits, encounters are counted only when the birth test against
            // the period (12 years, inclusive flag) passes. Example: one office visit and one
            // telephone visit in the period give a first count of 2 and qualify. A single office
            // visit gives 1 and fails unless a wellness or preventive visit also occurs. An
            // encounter on both lists counts in each.
            var initialPatientPopulation =
                (patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 12, true)
                    && ((patient.EncountersPerformed.Count(enc =>
                        (enc.During(period)
                        && (enc.ActivityCode.Code == EncounterPerformed_HealthBehavioralAssessmentInterventionIndividual
                            || enc.ActivityCode.Code == EncounterPerformed_HealthBehavioralAssessmentReassessment
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OccupationalTherapyEvaluation)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OpthalmologicalServices)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PhysicalTherapyEvaluation)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisit_DiagnosticEvaluation)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisit_Psychotherapy)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_Psychoanalysis)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_SpeechHearingEvaluation)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)))) >= 2)
                        || (patient.EncountersPerformed.Count(enc =>
                        (enc.During(period)
                        && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_GroupCounseling)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_Other)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_IndividualCounseling)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up)
                            || enc.ActivityCode.Code == EncounterPerformed_PostoperativeFollowupVisit
                            || enc.ActivityCode.Code == EncounterPerformed_UnlistedPreventiveMedicineService))) >= 1)));
            
            // The flag is set only when true; a patient who does not qualify leaves result
            // untouched rather than getting a zero.
            if (initialPatientPopulation)
            {
                result.SetPatientPopulation(1);
            }
        }

        /// <summary>
        /// The exclusion depends only on HasHospice for the period; tobacco data is not read here.
        /// </summary>
        public override void DenominatorExclusion(Cqm.Models.Core.MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, Cqm.Models.Core.LogicResult result)
        {
            if (patient.HasHospice(period))
            {
                result.SetDenominatorExclusion(1);
            }
        }

        /// <summary>
        /// Puts the patient in the numerator when the most recent qualifying screening has a result
        /// in the non-user or user set, and records that screening under the matching
        /// stratification key.
        /// </summary>
        public override void Numerator(Cqm.Models.Core.MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, Cqm.Models.Core.LogicResult result)
        {
            // Candidates must be non-negated screenings that start during the period and carry a
            // result code. MostRecent keeps the one with the latest EffectiveTime.Low, so an
            // earlier user result is ignored if a later screening reports non-user.
            var mostRecentScreening = patient.AssessmentPerformed.Where(ap => !ap.Negation
                && ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_TobaccoUseScreening)
                && ap.StartsDuring(period)
                && ap.Result?.Code != null
            ).MostRecent(mr => mr.EffectiveTime.Low);
            // The null-conditional chain lets this test fail quietly when no screening was
            // selected.
            if(mostRecentScreening?.Result?.Code != null)
            {
                // A result code in neither value set leaves the patient out of the numerator and
                // adds no stratification entry.
                if (mostRecentScreening.Result.Code.ValueSets.Contains(Result_TobaccoNonUser) || (mostRecentScreening.Result.Code.ValueSets.Contains(Result_TobaccoUser)))
                {
                    // Non-user is checked first, so a code in both sets is filed only under the
                    // non-user key.
                    if (mostRecentScreening.Result.Code.ValueSets.Contains(Result_TobaccoNonUser))
                    {
                        // Stores a one-element list holding only the selected screening.
                        result.Results.Add(TobaccoUseScreeningNonUser, new List<ResultActivityRef>() { mostRecentScreening });
                    }
                    else if (mostRecentScreening.Result.Code.ValueSets.Contains(Result_TobaccoUser))
                    {
                        result.Results.Add(TobaccoUseScreeningUser, new List<ResultActivityRef>() { mostRecentScreening });
                    }
                    // The numerator is set for either stratum, after its entry has been added.
                    result.SetNumerator(1);
                }
            }
        }
    }
}
