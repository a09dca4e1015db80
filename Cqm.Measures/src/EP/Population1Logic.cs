using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Measure evaluator that chains three population logics under one proportion measure scored
    /// per individual patient. Each logic is evaluated on its own against the same patient and
    /// period.
    /// </summary>
    public class CMS138v10Evaluator : MeasureEvaluator
    {
        #region Constructors 

        /// <summary>
        /// Initializes a new instance of the <see cref="CMS138v10Evaluator"/> class.
        /// </summary>
        public CMS138v10Evaluator()
        {
            // The measure id has to match the folder and the class names, so results are reported
            // under this identifier.
            MeasureId = "CMS138v10";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;

            // Registration order follows the population numbering, so Population1 is added before
            // Population2 and Population3.
            AddLogic(new CMS138v10Population1Evaluator());
            AddLogic(new CMS138v10Population2Evaluator());
            AddLogic(new CMS138v10Population3Evaluator());
        }
        #endregion
    }
    /// <summary>
    /// Screening population: adults with qualifying visits count in the denominator. The numerator
    /// needs a most recent screening in the period whose result is a user or non-user code. The
    /// exception covers limited life expectancy or a screening not done for a medical reason.
    /// </summary>
    public class CMS138v10Population1Evaluator : LogicEvaluator
    {
        #region Constructors 

        /// <summary>
        /// Initializes a new instance of the <see cref="CMS138v10Population1Evaluator"/> class.
        /// </summary>
        public CMS138v10Population1Evaluator()
        {
            // The name distinguishes this logic's results from the other populations registered on
            // the same measure.
            Name = "Population1";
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
        /// Value sets in this group count once toward the initial population, unlike the
        /// preventive-care sets counted in CheckQualifyingEncounter2.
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
        /// Result keys under which the chosen screening is stored in result.Results. Population2
        /// reads the same key strings, so renaming one here without the other breaks that lookup.
        /// </summary>
        protected const string TobaccoUseScreeningNonUser = "TobaccoUseScreeningNonUser";
        protected const string TobaccoUseScreeningUser = "TobaccoUseScreeningUser";

        #endregion

        #region Codes 

        //RxNorm Codes  


        // CPT Codes  

        private const string EncounterPerformed_HealthBehavioralAssessmentInterventionIndividual = "96158";
        /// <summary>
        /// CPT codes are matched on the raw code rather than through a value set, so any code
        /// system holding the same string would also match.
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
                // True when the patient turns 18 on or before the start of the measurement period.
                // The trailing true makes the bound inclusive, so a patient whose 18th birthday
                // falls on the start date qualifies.
                return patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true);
            }

            // Counts encounters rather than testing for any, because this group needs two or more
            // visits within the period to qualify.
            int CheckQualifyingEncounter1()
            {
                // An encounter matching several value sets is still counted once, since Count
                // tests each encounter a single time.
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

            // One preventive-care or wellness visit in the period is enough for this group on its
            // own.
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

            // All three checks run before the age test, so the encounter counts are computed even
            // for patients under 18.
            var checkInitialPopulation = CheckInitalPopulation();
            var checkQualifyingEncounter1 = CheckQualifyingEncounter1();
            var checkQualifyingEncounter2 = CheckQualifyingEncounter2();

            // Age is required. Either encounter route then suffices: for example, one office visit
            // plus one telephone visit gives a count of 2, and one annual wellness visit gives a
            // count of 1.
            if (checkInitialPopulation)
            {
                if (checkQualifyingEncounter1 >= 2 || checkQualifyingEncounter2 >= 1)
                {
                    result.SetPatientPopulation(1);
                }
            }
        }
        #endregion

        #region Numerator Evaluator 

        /// <summary>
        /// Only the most recent qualifying screening decides the result. An earlier user result
        /// does not count if a later non-user result follows it.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Negated screenings and screenings without a coded result are dropped before the most
            // recent one is chosen, so a later empty record cannot hide an earlier valid one.
            Models.Qrda.AssessmentPerformedRef TobaccoUseScreening()
            {
                return patient.AssessmentPerformed
                        .Where(ap => !ap.Negation
                        && ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_TobaccoUseScreening)
                        && ap.StartsDuring(period)
                        && ap.Result?.Code != null)
                        .MostRecent(mr => mr.EffectiveTime.Low);
            }

            // Null when no screening qualifies; the null-conditional check below then leaves the
            // numerator unset.
            var tobaccoUseScreening = TobaccoUseScreening();
            if (tobaccoUseScreening?.Result?.Code != null)
            {
                // A result code in neither value set leaves the numerator unset even though a
                // screening was recorded.
                if (tobaccoUseScreening.Result.Code.ValueSets.Contains(Result_TobaccoNonUser) ||
                tobaccoUseScreening.Result.Code.ValueSets.Contains(Result_TobaccoUser))
                {
                    if (tobaccoUseScreening.Result.Code.ValueSets.Contains(Result_TobaccoNonUser))
                    {
                        // Results.Add throws if the key is already present, so this method assumes
                        // it runs once per result object.
                        result.Results.Add(TobaccoUseScreeningNonUser, new List<Models.Qrda.ResultActivityRef> { tobaccoUseScreening });
                    }
                    else if (tobaccoUseScreening.Result.Code.ValueSets.Contains(Result_TobaccoUser))
                    {
                        result.Results.Add(TobaccoUseScreeningUser, new List<Models.Qrda.ResultActivityRef> { tobaccoUseScreening });
                    }
                    // Reached only through one of the two branches above, so every numerator
                    // patient has exactly one stored key.
                    result.SetNumerator(1);
                }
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
                // The diagnosis must extend past the period end, not merely occur within the
                // period.
                return patient.Diagnosis.Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_LimitedLifeExpentancy)
                                            && pa.OverlapsAfter(period));
            }

            // Despite its name, this check looks at tobacco use screenings that were not done for
            // a medical reason and started within the period.
            bool CheckTobaccoCessationTreatmentExclusion()
            {
                // The null check on the reason code runs before the value-set test, so a negated
                // record with no reason cannot throw and is not counted.
                return patient.AssessmentPerformed.Any(rca => rca.Negation
                                                && rca.ActivityCode.ValueSets.Contains(AssessmentPerformed_TobaccoUseScreening)
                                                && rca.StartsDuring(period)
                                                && rca.NegationReason?.ReasonCode != null
                                                && rca.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason));
            }

            // Either condition alone is enough for the exception, and both are always evaluated.
            var checkPatientWithDiagnosis = CheckPatientWithDiagnosis();
            var checkTobaccoCessationTreatmentExclusion = CheckTobaccoCessationTreatmentExclusion();

            if (checkPatientWithDiagnosis || checkTobaccoCessationTreatmentExclusion)
            {
                result.SetDenominatorException(1);
            }
        }

        #endregion
    }

}
