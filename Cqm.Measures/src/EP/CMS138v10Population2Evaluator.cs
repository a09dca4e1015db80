using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Treatment population: adults with qualifying visits whose most recent screening in the
    /// period shows tobacco use form the denominator. Counselling or cessation medication meets the
    /// numerator; medical-reason refusals or limited life expectancy give an exception.
    /// </summary>
    public class CMS138v10Population2Evaluator : LogicEvaluator
    {
        #region Constructors 

        /// <summary>
        /// Initializes a new instance of the <see cref="CMS138v10Population2Evaluator"/> class.
        /// </summary>
        public CMS138v10Population2Evaluator()
        {
            // The name distinguishes this logic's results from the other populations registered on
            // the same measure.
            Name = "Population2";
        }
        #endregion

        #region Code Systems 

        //LOINC Codes (://www.nlm.nih.gov/research/umls/) 


        // SNOMEDCT Codes (http://www.ihtsdo.org/snomed-ct/)  

        #endregion

        #region ValueSets 

        //"2.16.840.1.113883.3.526.3.1240" version:4 Annual Wellness Visit
        //"2.16.840.1.113883.3.464.1003.101.12.1016" version:3 Home Healthcare Services
        //"2.16.840.1.113883.3.526.3.1011" version:5 Occupational Therapy Evaluation
        //"2.16.840.1.113883.3.464.1003.101.12.1001" version:8 Office Visit
        //"2.16.840.1.113883.3.526.3.1285" version:7 Ophthalmological Services
        //"2.16.840.1.113883.3.526.3.1022" version:3 Physical Therapy Evaluation
        //"2.16.840.1.113883.3.464.1003.101.12.1025" version:3 Preventive Care Services-Established Office Visit, 18 and Up
        //"2.16.840.1.113883.3.464.1003.101.12.1027" version:3 Preventive Care Services - Group Counseling
        //"2.16.840.1.113883.3.464.1003.101.12.1030" version:3 Preventive Care Services-Other
        //"2.16.840.1.113883.3.464.1003.101.12.1026" version:4 Preventive Care Services - Individual Counseling
        //"2.16.840.1.113883.3.464.1003.101.12.1023" version:3 Preventive Care Services-Initial Office Visit, 18 and Up
        //"2.16.840.1.113883.3.526.3.1492" version:3 Psych Visit - Diagnostic Evaluation 
        //"2.16.840.1.113883.3.526.3.1496" version:4 Psych Visit - Psychotherapy
        //"2.16.840.1.113883.3.526.3.1141" version:3 Psychoanalysis
        //"2.16.840.1.113883.3.526.3.1530" version:3 Speech Hearing Evaluation
        //"2.16.840.1.113883.3.464.1003.101.12.1089" version:5 Online Assessments
        //"2.16.840.1.113883.3.464.1003.101.12.1080" version:4 Telephone Visits

        protected const string Diagnosis_LimitedLifeExpentancy = "2.16.840.1.113883.3.526.3.1259";
        /// <summary>
        /// Same value set list as Population1, repeated here, so both lists need the same changes
        /// to keep the two initial populations identical.
        /// </summary>
        private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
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
        protected const string InterventionPerformed_TobaccoUseCessationCounseling = "2.16.840.1.113883.3.526.3.509";
        protected const string Medication_TobaccoUseCessationPharmacotherapy = "2.16.840.1.113883.3.526.3.1190";
        protected const string Result_TobaccoNonUser = "2.16.840.1.113883.3.526.3.1189";
        protected const string Result_TobaccoUser = "2.16.840.1.113883.3.526.3.1170";
        protected const string Notdone_MedicalReason = "2.16.840.1.113883.3.526.3.1007";
        protected const string AssessmentPerformed_TobaccoUseScreening = "2.16.840.1.113883.3.526.3.1278";

        #endregion

        #region Result Keys 

        /// <summary>
        /// Key string the Denominator method writes and then reads back within this same
        /// evaluation.
        /// </summary>
        protected const string TobaccoUseScreeningNonUser = "TobaccoUseScreeningNonUser";
        protected const string TobaccoUseScreeningUser = "TobaccoUseScreeningUser";

        #endregion

        #region Codes 

        //RxNorm Codes  


        // CPT Codes  

        private const string EncounterPerformed_HealthBehavioralAssessmentInterventionIndividual = "96158";
        /// <summary>
        /// CPT codes are matched directly against ActivityCode.Code, not through a value set.
        /// </summary>
        private const string EncounterPerformed_HealthBehavioralAssessmentReassessment = "96156";

        // ICD9-CM Codes 

        // ICD10-CM Codes 

        // ICD10-PCS Codes 

        // UBREV Codes 

        // UBTOB Codes 

        // SNOMEDCT Codes  

        // CVX Codes  

        // HCPCS Codes 

        // LOINC Codes

        #endregion

        #region Population Evaluator 

        /// <summary>
        /// Execute the function that evaluates patient against this population
        /// </summary>
        /// <param name="subject">patient</param>
        /// <param name="period">measurement period for the test.</param>
        /// <param name="result">Result object that this population should be added to.</param>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // define "Initial Population":
            //   AgeInYearsAt(start of "Measurement Period")
            //     >= 18
            //     and
            //   (
            //     "Encounter Office (No Telehealth)"
            //     or "Encounter Telephone"
            //     or "Encounter Totally Audio"
            //     or "Encounter Audio and Video"
            //     or "Encounter Tobacco Use Screening (No Telehealth)"
            //   ) QualifyingEncounter
            //     during "Measurement Period"
            //     with (
            //         [Intervention, Performed: "Health and behavioral assessment intervention, individual"]
            //         or [Intervention, Performed: "Health and behavioral assessment reassessment"]
            //         or [Encounter, Performed: "Home Healthcare Services"]
            //         or [Encounter, Performed: "Occupational Therapy Evaluation"]
            //         or [Encounter, Performed: "Office Visit"]
            //         or [Encounter, Performed: "Ophthalmological Services"]
            //         or [Encounter, Performed: "Physical Therapy Evaluation"]
            //         or [Encounter, Performed: "Psych Visit - Diagnostic Evaluation"]
            //         or [Encounter, Performed: "Psych Visit - Psychotherapy"]
            //         or [Encounter, Performed: "Psychoanalysis"]
            //         or [Encounter, Performed: "Speech Hearing Evaluation"]
            //         or [Encounter, Performed: "Online Assessments"]
            //         or [Encounter, Performed: "Telephone Visits"]
            //     QualifyingEncounter1


            bool CheckInitalPopulation()
            {
                // Inclusive at 18 years at the start of the measurement period, identical to
                // Population1.
                return patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true);
            }

            // Two or more of these encounters within the period are needed.
            int CheckQualifyingEncounter1()
            {
                // Each encounter is counted once, however many of these value sets it matches.
                return patient.EncountersPerformed.Count(enc => enc.During(period) &&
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
            }

            // A single encounter from these preventive or wellness sets qualifies alone.
            int CheckQualifyingEncounter2()
            {
                return patient.EncountersPerformed.Count(enc => enc.During(period) &&
                        (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_GroupCounseling) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_Other) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_IndividualCounseling) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up)));
            }

            // Every count is computed before the age gate applies.
            var checkInitialPopulation = CheckInitalPopulation();
            var checkQualifyingEncounter1 = CheckQualifyingEncounter1();
            var checkQualifyingEncounter2 = CheckQualifyingEncounter2();

            // At least 18 years old, plus either two or more encounters from the first group or at
            // least one from the second.
            if (checkInitialPopulation)
            {
                // For example, a single psychotherapy visit gives a count of 1, which fails this
                // check unless a preventive visit is also present.
                if (checkQualifyingEncounter1 >= 2 || checkQualifyingEncounter2 >= 1)
                {
                    result.SetPatientPopulation(1);
                }
            }
        }
        #endregion

        #region Denominator Evaluator 

        /// <summary>
        /// The denominator requires that the most recent valid screening shows a user. A later
        /// non-user result drops the patient, even when an earlier screening found use.
        /// </summary>
        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Negated or uncoded screenings are filtered out before the most recent one is chosen.
            Models.Qrda.AssessmentPerformedRef TobaccoUseScreening()
            {
                return patient.AssessmentPerformed
                        .Where(ap => !ap.Negation 
                        && ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_TobaccoUseScreening) 
                        && ap.StartsDuring(period) 
                        && ap.Result?.Code != null)
                        .MostRecent(mr => mr.EffectiveTime.Low);
            }

            // Null when no screening qualifies. No key is then stored and the denominator stays
            // unset.
            var tobaccoUseScreening = TobaccoUseScreening();
            // The non-user branch is checked first, so a code found in both value sets is stored
            // as non-user and the patient is kept out of the denominator.
            if (tobaccoUseScreening?.Result?.Code != null)
            {
                if (tobaccoUseScreening.Result.Code.ValueSets.Contains(Result_TobaccoNonUser))
                {
                    // Add throws on a duplicate key, so the result object must not already hold
                    // this key.
                    result.Results.Add(TobaccoUseScreeningNonUser, new List<Models.Qrda.ResultActivityRef> { tobaccoUseScreening });
                } 
                else if (tobaccoUseScreening.Result.Code.ValueSets.Contains(Result_TobaccoUser))
                {
                    result.Results.Add(TobaccoUseScreeningUser, new List<Models.Qrda.ResultActivityRef> { tobaccoUseScreening });
                }
            }

            // The denominator depends only on the stored user entry, so the branch above must run
            // before this check. A missing key or an empty list both leave the denominator unset.
            if ((result.Results.ContainsKey(TobaccoUseScreeningUser) ? result.Results[TobaccoUseScreeningUser].FirstOrDefault() : null) != null)
            {
                result.SetDenominator(1);
            }
        }

        #endregion

        #region Numerator Evaluator 

        /// <summary>
        /// Any one of the three treatment routes within the period is enough.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            //  InterventionPerformedIntervention(InP)
            //      where InP.negationReason is null
            //      and InP.InterventionPerformedActivity IN "Encounter Tobacco Use Cessation Counseling"
            //      and InP.InterventionPerformedActivity During "Measurement Period"

            //  MedicationOrderedIntervention(MO)
            //      where MO.negationReason is null
            //      and MO.MedicationOrderedMedication IN "Encounter Tobacco Use Cessation Pharmacotherapy"
            //      and MO.MedicationOrderedMedication starts during "Measurement Period"

            //  MedicationActiveMedication(MA)
            //      where MA.negationReason is null
            //      and MA.MedicationActiveMedication IN "Encounter Tobacco Use Cessation Pharmacotherapy"
            //      and MA.MedicationActiveMedication overlaps after "Measurement Period"

            bool CheckInterventionPerformedIntervention()
            {
                // Requires the counselling to lie entirely within the period. A null reason marks
                // an intervention that was actually performed.
                return patient.InterventionPerformed.Any(ip => ip.NegationReason == null
                                                     && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_TobaccoUseCessationCounseling)
                                                     && ip.During(period));
            }

            bool CheckMedicationOrderedIntervention()
            {
                // Only the start of the order must fall inside the period.
                return patient.MedicationsOrdered.Any(ip => ip.NegationReason == null
                                                     && ip.ActivityCode.ValueSets.Contains(Medication_TobaccoUseCessationPharmacotherapy)
                                                     && ip.StartsDuring(period));
            }

            bool CheckMedicationActiveMedication()
            {
                // An active medication counts when it extends past the period end.
                return patient.MedicationsActive.Any(ip => ip.NegationReason == null
                                                     && ip.ActivityCode.ValueSets.Contains(Medication_TobaccoUseCessationPharmacotherapy)
                                                     && ip.OverlapsAfter(period));
            }

            // All three routes are evaluated without short-circuiting and then combined with OR.
            var checkInterventionPerformedIntervention = CheckInterventionPerformedIntervention();
            var checkMedicationOrderedIntervention = CheckMedicationOrderedIntervention();
            var checkMedicationActiveMedication = CheckMedicationActiveMedication();

            if (checkInterventionPerformedIntervention || checkMedicationOrderedIntervention || checkMedicationActiveMedication)
            {
                result.SetNumerator(1);
            }
        }

        #endregion

        #region Exclusion Evaluator 

        #endregion

        #region Denominator Exception Evaluator 

        /// <summary>
        /// Execute the function that evaluates patient against this population
        /// </summary>
        /// <param name="subject">patient</param>
        /// <param name="period">measurement period for the test.</param>
        /// <param name="result">Result object that this population should be added to.</param>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            //[Diagnosis: "Limited Life Expectancy"] PatientWithDiagnosis
            //  where "PatientWithDiagnosis".prevalencePeriod overlaps after "Measurement Period"

            bool CheckPatientWithDiagnosis()
            {
                // The limited life expectancy diagnosis must extend past the period end.
                return patient.Diagnosis.Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_LimitedLifeExpentancy)
                                            && pa.OverlapsAfter(period));
            }
            // Despite its name, this check finds refused cessation counselling with a medical
            // reason, starting within the period.
            bool CheckTopicalTobaccoCessationIntervention()
            {
                // Checking the reason code for null first keeps the value-set lookup from throwing
                // on a refusal that has no reason.
                return patient.InterventionPerformedRefusals.Any(rpa => rpa.NegationReason?.ReasonCode != null
                                                                   && rpa.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason)
                                                                   && rpa.ActivityCode.ValueSets.Contains(InterventionPerformed_TobaccoUseCessationCounseling)
                                                                   && rpa.StartsDuring(period));
            }

            // Despite its name, this check finds cessation pharmacotherapy orders not given for a
            // medical reason, starting within the period.
            bool CheckTobaccoCessationQuitline()
            {
                // Only orders carrying a medical-reason code count; an order that has no negation
                // reason is ignored.
                return patient.MedicationsOrdered.Any(ip => ip.NegationReason?.ReasonCode != null
                                                     && ip.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason)
                                                     && ip.ActivityCode.ValueSets.Contains(Medication_TobaccoUseCessationPharmacotherapy)
                                                     && ip.StartsDuring(period));
            }

            // Every exception route is evaluated before the OR combination.
            var checkPatientWithDiagnosis = CheckPatientWithDiagnosis();
            var checkTopicalTobaccoCessationIntervention = CheckTopicalTobaccoCessationIntervention();
            var checkTobaccoCessationQuitline = CheckTobaccoCessationQuitline();

            // Any single route sets the exception, whatever the numerator result.
            if (checkPatientWithDiagnosis || checkTopicalTobaccoCessationIntervention || checkTobaccoCessationQuitline)
            {
                result.SetDenominatorException(1);
            }
        }

        #endregion
    }
}
