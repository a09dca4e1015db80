// File: CMS138v12Population2Evaluator.cs
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System.Collections.Generic;
using System.Linq;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Evaluates Population2. Its initial population and hospice exclusion match Population1. The
    /// denominator keeps only patients whose latest screening in the period shows tobacco use. The
    /// numerator looks for cessation counseling or medication in a window that opens six months
    /// before the period.
    /// </summary>
    public class CMS138v12Population2Evaluator : LogicEvaluator
    {
        // Valuesets
        protected const string Diagnosis_LimitedLifeExpentancy = "2.16.840.1.113883.3.526.3.1259";
        /// <summary>
        /// Numerator compares this to the diagnosis code string directly, not to a value set.
        /// </summary>
        protected const string Diagnosis_TobaccoAbuseCounseling = "Z71.6";
        private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        /// <summary>
        /// Bare numeric identifiers here and below are matched against ActivityCode.Code; dotted
        /// ones are matched against ActivityCode.ValueSets.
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
        private const string EncounterPerformed_PostoperativeFollowupVisit = "99024";
        private const string EncounterPerformed_UnlistedPreventiveMedicineService = "99429";
        /// <summary>
        /// Numerator checks three cessation routes: counseling interventions, plus the medication
        /// value set below for both ordered and active medications.
        /// </summary>
        protected const string InterventionPerformed_TobaccoUseCessationCounseling = "2.16.840.1.113883.3.526.3.509";
        protected const string Medication_TobaccoUseCessationPharmacotherapy = "2.16.840.1.113883.3.526.3.1190";
        /// <summary>
        /// These result sets decide which stratification key Denominator files the latest screening
        /// under.
        /// </summary>
        protected const string Result_TobaccoNonUser = "2.16.840.1.113883.3.526.3.1189";
        protected const string Result_TobaccoUser = "2.16.840.1.113883.3.526.3.1170";
        protected const string Notdone_MedicalReason = "2.16.840.1.113883.3.526.3.1007";
        /// <summary>
        /// A non-negated assessment needs this activity value set to count as a screening in
        /// Denominator.
        /// </summary>
        protected const string AssessmentPerformed_TobaccoUseScreening = "2.16.840.1.113883.3.526.3.1278";

        // Stratifications
        protected const string TobaccoUseScreeningNonUser = "TobaccoUseScreeningNonUser";
        /// <summary>
        /// These are stratification keys; Denominator reads the user key back from result.Results
        /// to decide membership.
        /// </summary>
        protected const string TobaccoUseScreeningUser = "TobaccoUseScreeningUser";
        public CMS138v12Population2Evaluator()
        {
            // Name tells this evaluator apart from the other populations registered on the
            // measure.
            Name = "Population2";
        }
        /// <summary>
        /// The criteria are the same as Population1's PatientPopulation: the birth test first, then
        /// two or more visits from the first list or one or more from the preventive list during
        /// the period.
        /// </summary>
        public override void PatientPopulation(Cqm.Models.Core.MeasureSubject subject, Cqm.Models.Core.MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, Cqm.Models.Core.LogicResult result)
        {
            // Example: two telephone visits in the period satisfy the first count even without an
            // office visit, and one annual wellness visit alone satisfies the second. Because of
            // short-circuiting, encounters are not counted for a patient who fails the birth test.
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
            
            // A patient who fails is left without a population flag instead of being set to zero.
            if (initialPatientPopulation)
            {
                result.SetPatientPopulation(1);
            }
        }

        /// <summary>
        /// Hospice alone triggers the exclusion, whatever the screening result.
        /// </summary>
        public override void DenominatorExclusion(Cqm.Models.Core.MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, Cqm.Models.Core.LogicResult result)
        {
            if (patient.HasHospice(period))
            {
                result.SetDenominatorExclusion(1);
            }
        }

        /// <summary>
        /// Selects the latest qualifying screening and records its stratum. The denominator is set
        /// only when that stratum is tobacco user.
        /// </summary>
        public override void Denominator(Cqm.Models.Core.MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, Cqm.Models.Core.LogicResult result)
        {
            // The filter matches Population1's Numerator: non-negated, in the screening value set,
            // starting in the period, with a result code. MostRecent keeps the latest by
            // EffectiveTime.Low.
            var mostRecentScreening = patient.AssessmentPerformed.Where(ap => !ap.Negation
                && ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_TobaccoUseScreening)
                && ap.StartsDuring(period)
                && ap.Result?.Code != null
            ).MostRecent(mr => mr.EffectiveTime.Low);
            // With no selected screening nothing is stored, so the user-key check below fails and
            // the denominator stays unset.
            if (mostRecentScreening?.Result?.Code != null)
            {
                // Non-user wins when a code sits in both sets, which keeps such a patient out of
                // the denominator.
                if (mostRecentScreening.Result.Code.ValueSets.Contains(Result_TobaccoNonUser))
                {
                    result.Results.Add(TobaccoUseScreeningNonUser, new List<ResultActivityRef>() { mostRecentScreening });
                }
                else if (mostRecentScreening.Result.Code.ValueSets.Contains(Result_TobaccoUser))
                {
                    // Only this branch lets the denominator check below succeed.
                    result.Results.Add(TobaccoUseScreeningUser, new List<ResultActivityRef>() { mostRecentScreening });
                }
            }
            // Reads the user entry back from result.Results rather than using a local flag.
            // ContainsKey guards the indexer, and a present key with an empty list or a null first
            // element still fails. Example: a latest non-user screening after an earlier user
            // result stores only the non-user key, so the patient is not in the denominator.
            if ((result.Results.ContainsKey(TobaccoUseScreeningUser) ? result.Results[TobaccoUseScreeningUser].FirstOrDefault() : null)  != null)
            {
                result.SetDenominator(1);
            }
        }

        /// <summary>
        /// Sets the numerator if any of three cessation signals falls in a window that depends only
        /// on the measurement period, not on the screening date.
        /// </summary>
        public override void Numerator(Cqm.Models.Core.MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, Cqm.Models.Core.LogicResult result)
        {
            // The window runs from six months before the period start to the period end, so a
            // twelve-month period becomes an eighteen-month window. It is wrapped in an EventRef
            // so it can serve as the reference interval for During and StartsDuring.
            EventRef lookbackMostrecentScreenPeriod = new EventRef
            {
                EffectiveTime = new DateRangeRef { Low = period.EffectiveTime.Low.AddMonths(-6), High = period.EffectiveTime.High }
            };
            // Counseling counts as a non-negated intervention in the counseling value set that is
            // During the window. It also counts as a diagnosis with the exact code that
            // StartsDuring it; diagnoses get no negation check. The || skips the diagnosis scan
            // once an intervention is found.
            bool doesIntervention = patient.InterventionPerformed.Any(ip => ip.NegationReason == null
                && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_TobaccoUseCessationCounseling)
                && ip.During(lookbackMostrecentScreenPeriod))
                || patient.Diagnosis.Any(ip => ip.ActivityCode.Code == Diagnosis_TobaccoAbuseCounseling
                    && ip.StartsDuring(lookbackMostrecentScreenPeriod));
            // An order only needs to start within the window and must not carry a negation reason.
            bool usesMedicationOrder = patient.MedicationsOrdered.Any(ip => ip.NegationReason == null
                && ip.ActivityCode.ValueSets.Contains(Medication_TobaccoUseCessationPharmacotherapy)
                && ip.StartsDuring(lookbackMostrecentScreenPeriod));
            // Active medications use During rather than StartsDuring, like the intervention test.
            bool usesActiveMedication = patient.MedicationsActive.Any(ip => ip.NegationReason == null
                && ip.ActivityCode.ValueSets.Contains(Medication_TobaccoUseCessationPharmacotherapy)
                && ip.During(lookbackMostrecentScreenPeriod));
            
            // Any single signal is enough. All three lists are scanned before this test, because
            // each flag is computed in its own statement.
            if (doesIntervention || usesMedicationOrder || usesActiveMedication)
            {
                // A patient with no signal gets no numerator flag.
                result.SetNumerator(1);
            }

        }
    }
}
