/*
 * Decides, for one patient and measurement period, whether the patient enters the tobacco
 * screening population, is excluded for hospice, and meets the numerator. PatientPopulation
 * applies an age gate and then counts qualifying encounters in two groups. DenominatorExclusion
 * rests on the hospice check alone. Numerator picks the latest screening with a coded result and
 * files it in result.Results under a user or non-user key, then reads those keys back. A non-user
 * result meets the measure outright, while a user result also needs counseling or cessation
 * medication in a window that opens six months before the period.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cqm.Measures.EP
{
    public class CMS138v11Population3Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Most of these are value set identifiers tested with ActivityCode.ValueSets.Contains; the
        /// four short ones compared with == are matched against ActivityCode.Code directly.
        /// </summary>
        protected const string Diagnosis_LimitedLifeExpentancy = "2.16.840.1.113883.3.526.3.1259";
        protected const string Diagnosis_TobaccoAbuseCounseling = "Z71.6";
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
        protected const string InterventionPerformed_TobaccoUseCessationCounseling = "2.16.840.1.113883.3.526.3.509";
        protected const string Medication_TobaccoUseCessationPharmacotherapy = "2.16.840.1.113883.3.526.3.1190";
        protected const string Result_TobaccoNonUser = "2.16.840.1.113883.3.526.3.1189";
        protected const string Result_TobaccoUser = "2.16.840.1.113883.3.526.3.1170";
        protected const string Notdone_MedicalReason = "2.16.840.1.113883.3.526.3.1007";
        protected const string AssessmentPerformed_TobaccoUseScreening = "2.16.840.1.113883.3.526.3.1278";
        /// <summary>
        /// These two are keys, not codes: Numerator stores the chosen screening under one of them
        /// in result.Results and reads both back afterwards.
        /// </summary>
        protected const string TobaccoUseScreeningNonUser = "TobaccoUseScreeningNonUser";
        protected const string TobaccoUseScreeningUser = "TobaccoUseScreeningUser";

        public CMS138v11Population3Evaluator()
            : base()
        {
            Name = "Population3";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Age gate: TemporalOps.StartsBeforeStart compares the birth time with the period's
            // low bound using an 18-year offset, and a patient failing it never gets a population
            // value here.
            if (TemporalOps.StartsBeforeStart(patient.Birth, period,TemporalUnit.Year, TemporalBound.Low, 18))
            {
                // Counts encounter records in the period that match the first group, two by exact
                // code and the rest by value set; an encounter matching several entries still
                // counts once.
                var outcomeEvent_19029 = patient.EncountersPerformed.Count(enc => (TemporalOps.During(enc, period) && (enc.ActivityCode.Code == EncounterPerformed_HealthBehavioralAssessmentInterventionIndividual || enc.ActivityCode.Code == EncounterPerformed_HealthBehavioralAssessmentReassessment || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OccupationalTherapyEvaluation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OpthalmologicalServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PhysicalTherapyEvaluation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisit_DiagnosticEvaluation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisit_Psychotherapy) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_Psychoanalysis) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_SpeechHearingEvaluation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))));
                // Second group, all by value set except the postoperative follow-up, which is
                // matched on its exact code.
                var outcomeEvent_12646 = patient.EncountersPerformed.Count(enc => (TemporalOps.During(enc, period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_GroupCounseling) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_Other) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_IndividualCounseling) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up) || enc.ActivityCode.Code == EncounterPerformed_PostoperativeFollowupVisit)));
                // Two encounters from the first group, or one from the second, qualify. For
                // example, a single office visit gives counts 1 and 0 and fails, while an office
                // visit plus a telephone visit gives 2 and 0 and passes.
                if (outcomeEvent_19029 >= 2 || outcomeEvent_12646 >= 1)
                {
                    result.SetPatientPopulation(1);
                }
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Hospice during the period is the only exclusion tested here.
            if(patient.HasHospice(period))
            {
                result.SetDenominatorExclusion(1);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Keeps non-negated tobacco screenings during the period that carry a result code,
            // then takes the one whose EffectiveTime.Low is latest. Screenings without a result
            // code are dropped before the pick, so a later uncoded screening cannot hide an
            // earlier coded one.
            var MostRecent22971 = patient.AssessmentPerformed.Where(ap => (!ap.Negation && ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_TobaccoUseScreening) && TemporalOps.During(ap, period) && ap.Result?.Code != null)).MostRecent(mr => mr.EffectiveTime.Low);

            if(MostRecent22971?.Result?.Code != null)
            {
                // Non-user is tested first, so a code in both value sets is filed as non-user; a
                // code in neither value set files nothing, and the patient cannot reach the
                // numerator.
                if (MostRecent22971.Result.Code.ValueSets.Contains(Result_TobaccoNonUser))
                {
                    result.Results.Add(TobaccoUseScreeningNonUser, new List<ResultActivityRef>() { MostRecent22971 });
                }
                else if (MostRecent22971.Result.Code.ValueSets.Contains(Result_TobaccoUser))
                {
                    result.Results.Add(TobaccoUseScreeningUser, new List<ResultActivityRef>() { MostRecent22971 });
                }
            }

            // The keys are read back from result.Results rather than from the picked screening, so
            // whatever is stored under them at this point decides the outcome.
            var resultTobaccoUser = result.Results.ContainsKey(TobaccoUseScreeningUser)? result.Results[TobaccoUseScreeningUser].FirstOrDefault(): null;
            var resultTobaccoNonUser = result.Results.ContainsKey(TobaccoUseScreeningNonUser) ? result.Results[TobaccoUseScreeningNonUser].FirstOrDefault() : null;

            if (resultTobaccoNonUser != null)
            {
                result.SetNumerator(1);
            }

            if (resultTobaccoUser != null)
            {
                // The cessation window runs from six months before the period's low bound to its
                // high bound, so a 12-month period gives an 18-month window. It is wrapped in an
                // EventRef so the same TemporalOps calls used with the period can take it.
                var interval = new EventRef { EffectiveTime = new DateRangeRef { Low = period.EffectiveTime.Low.AddMonths(-6), High = period.EffectiveTime.High } };

                // Counseling counts either as an intervention without a negation reason that lies
                // within the window, or as a diagnosis with the counseling code that only has to
                // start in it.
                var hasCessationCounseling = patient.InterventionPerformed.Any(ip => ip.NegationReason == null && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_TobaccoUseCessationCounseling) && TemporalOps.During(ip, interval))
                    || patient.Diagnosis.Any(ip => ip.ActivityCode.Code == Diagnosis_TobaccoAbuseCounseling && TemporalOps.StartsDuring(ip, interval));
                // An order only has to start inside the window, whereas an active medication has
                // to lie within it.
                var hasPharmacotherapyOrdered = patient.MedicationsOrdered.Any(ip => ip.NegationReason == null && ip.ActivityCode.ValueSets.Contains(Medication_TobaccoUseCessationPharmacotherapy) && TemporalOps.StartsDuring(ip, interval));
                var hasPharmacotherapyActive = patient.MedicationsActive.Any(ip => ip.NegationReason == null && ip.ActivityCode.ValueSets.Contains(Medication_TobaccoUseCessationPharmacotherapy) && TemporalOps.During(ip, interval));

                // Any one of the three is enough.
                if (hasCessationCounseling | hasPharmacotherapyOrdered | hasPharmacotherapyActive)
                {
                    result.SetNumerator(1);
                }
            }
        }
    }
}
