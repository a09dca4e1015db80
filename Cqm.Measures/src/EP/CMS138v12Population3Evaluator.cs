/*
 * Decides, for one patient and measurement period, whether the patient falls into this population,
 * is excluded, or meets the numerator. PatientPopulation checks age and counts qualifying
 * encounters in the period, and DenominatorExclusion looks only at hospice care. Numerator stores
 * the latest tobacco screening in result.Results under one of two keys, then reads that entry
 * back. A non-user result meets the numerator outright. A user result also needs counseling, a
 * matching diagnosis or cessation medication in a window that opens six months before the period.
 * The constants are value-set identifiers or single codes that are compared against activity
 * codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS138v12Population3Evaluator : LogicEvaluator
    {
        #region Constants
        #region ValueSets
        /// <summary>
        /// Each constant is matched either against ActivityCode.Code as a single code or through
        /// ActivityCode.ValueSets membership. Which of the two applies is set at each call site,
        /// not by the constant itself.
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
        private const string EncounterPerformed_UnlistedPreventiveMedicineService = "99429";

        protected const string InterventionPerformed_TobaccoUseCessationCounseling = "2.16.840.1.113883.3.526.3.509";
        protected const string Medication_TobaccoUseCessationPharmacotherapy = "2.16.840.1.113883.3.526.3.1190";
        protected const string Result_TobaccoNonUser = "2.16.840.1.113883.3.526.3.1189";
        protected const string Result_TobaccoUser = "2.16.840.1.113883.3.526.3.1170";
        protected const string Notdone_MedicalReason = "2.16.840.1.113883.3.526.3.1007";
        protected const string AssessmentPerformed_TobaccoUseScreening = "2.16.840.1.113883.3.526.3.1278";
        #endregion
        
        #region PopulationCriteria
        /// <summary>
        /// Keys under which Numerator stores the chosen screening assessment in result.Results and
        /// later reads it back, so the writes and the reads must use these same strings.
        /// </summary>
        protected const string TobaccoUseScreeningNonUser = "TobaccoUseScreeningNonUser";
        protected const string TobaccoUseScreeningUser = "TobaccoUseScreeningUser";
        #endregion
        #endregion

        /// <summary>
        /// Name labels this logic block as Population3 within its measure.
        /// </summary>
        public CMS138v12Population3Evaluator() : base()
        {
            Name = "Population3";
        }

        /// <summary>
        /// Marks the patient as in the population only when the age test passes and an encounter
        /// count reaches its threshold; otherwise result is left as it was.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Compares the birth date with the start of the period using a 12-year offset on the
            // low bound; how that bound is applied is decided inside StartsBeforeStart.
            var ageCondition = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 12);

            // Counts encounters inside the period that match either of two exact codes or any of
            // the listed value sets; Count adds each encounter once, even if it matches several
            // entries.
            var encExams = patient
                .EncountersPerformed
                .Count(enc => enc.During(period) && (enc.ActivityCode.Code == EncounterPerformed_HealthBehavioralAssessmentInterventionIndividual ||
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

            // A separate count over the same encounters, using the preventive and wellness lists;
            // an encounter that matches both lists adds to both counts.
            var encCounsels = patient
                .EncountersPerformed
                .Count(enc => enc.During(period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) ||
                                                     enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up) ||
                                                     enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_GroupCounseling) ||
                                                     enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_Other) ||
                                                     enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_IndividualCounseling) ||
                                                     enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up) ||
                                                     enc.ActivityCode.Code == EncounterPerformed_PostoperativeFollowupVisit ||
                                                     enc.ActivityCode.Code == EncounterPerformed_UnlistedPreventiveMedicineService));

            // Two exam-type encounters or one counseling-type encounter are enough. For example,
            // one office visit plus one telephone visit gives encExams 2 and qualifies, while a
            // single office visit with encCounsels 0 does not.
            if (ageCondition && (encExams >= 2 || encCounsels >= 1))
            {
                result.SetPatientPopulation();
            }
        }

        /// <summary>
        /// Excludes the patient only when HasHospice reports hospice care for the period; nothing
        /// else is checked.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (patient.HasHospice(period))
            {
                result.SetDenominatorExclusion();
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Keeps non-negated screenings in the period that carry a result code and picks the
            // latest by EffectiveTime.Low. The null-conditional checks that follow allow for no
            // match.
            var screeningAssessment = patient
                .AssessmentPerformed
                .Where(ap => !ap.Negation && ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_TobaccoUseScreening) && ap.During(period) && ap.Result?.Code != null)
                .MostRecent(mr => mr.EffectiveTime.Low);

            // capture screening results
            if(screeningAssessment?.Result?.Code != null)
            {
                // The non-user check runs first, so a code found in both value sets is recorded
                // only as non-user. A code found in neither records nothing.
                if(screeningAssessment.Result.Code.ValueSets.Contains(Result_TobaccoNonUser))
                {
                    result.Results.Add(TobaccoUseScreeningNonUser, new List<ResultActivityRef> { screeningAssessment});
                }
                else if(screeningAssessment.Result.Code.ValueSets.Contains(Result_TobaccoUser))
                {
                    result.Results.Add(TobaccoUseScreeningUser, new List<ResultActivityRef> { screeningAssessment });
                }
            }

            // Both values are read back from result.Results rather than from screeningAssessment.
            // Each holds the first entry stored under its key, or null when the key is absent.
            var hasOrdersForTobacco = result.Results.ContainsKey(TobaccoUseScreeningUser) ? result.Results[TobaccoUseScreeningUser].FirstOrDefault() : null;
            var hasNonUserStatus = result.Results.ContainsKey(TobaccoUseScreeningNonUser) ? result.Results[TobaccoUseScreeningNonUser].FirstOrDefault() : null;

            // A non-user result alone meets the numerator.
            if (hasNonUserStatus != null)
            {
                result.SetNumerator();
            }

            // A user result meets the numerator only if a cessation activity is found in the
            // extended window.
            if (hasOrdersForTobacco != null)
            {

                // The window runs from six months before the period start to the period end, so a
                // 12-month period becomes an 18-month window.
                var interval = new EventRef
                {
                    EffectiveTime = new DateRangeRef
                    {
                        Low = period.EffectiveTime.Low.AddMonths(-6),
                        High = period.EffectiveTime.High
                    }
                };
                            
                // Counseling counts only without a negation reason and only when it falls in the
                // window by During. Active medications also use During, while the diagnosis and
                // the medication orders use StartsDuring, so only their start has to fall in the
                // window.
                var hasCounseling = patient
                                        .InterventionPerformed
                                        .Any(ip => ip.NegationReason == null && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_TobaccoUseCessationCounseling) && ip.During(interval));
                
                // Matched by exact code rather than by value set, and with no negation check.
                var hasDiagnosis = patient
                                        .Diagnosis
                                        .Any(ip => ip.ActivityCode.Code == Diagnosis_TobaccoAbuseCounseling && ip.StartsDuring(interval));
                
                var hasPharmacother = patient
                                        .MedicationsOrdered.Any(ip => ip.NegationReason == null && ip.ActivityCode.ValueSets.Contains(Medication_TobaccoUseCessationPharmacotherapy) && ip.StartsDuring(interval));

                var hasPharmactive = patient
                        .MedicationsActive.Any(ip => ip.NegationReason == null && ip.ActivityCode.ValueSets.Contains(Medication_TobaccoUseCessationPharmacotherapy) && ip.During(interval));

                // Any one of the four activities is enough.
                if(hasCounseling || hasDiagnosis || hasPharmacother || hasPharmactive)
                {
                    result.SetNumerator();
                }
            }
        }
    }
}
