/*
 * Evaluates the CMS122v12 measure for one patient at a time. CMS122v12Evaluator registers itself
 * as a patient-subject proportion measure and adds a single CMS122v12Population1Evaluator. That
 * evaluator's three overrides each test the patient record against the measurement period and
 * raise one flag on the shared LogicResult. PatientPopulation combines a diabetes diagnosis, an
 * age window and a qualifying encounter, DenominatorExclusion delegates to patient helper checks,
 * and Numerator inspects the latest HbA1c test in the period. Each override only sets its flag to
 * 1 when its condition holds and never clears it, so how the three flags combine is left to the
 * caller.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System.Globalization;
using System.Linq;

namespace Cqm.Measures.EP
{
    public class CMS122v12Evaluator : MeasureEvaluator
    {
        #region Constructors
        public CMS122v12Evaluator(): base()
        {
            MeasureId = "CMS122v12";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS122v12Population1Evaluator());
        }
        #endregion
    }
    public class CMS122v12Population1Evaluator : LogicEvaluator
    {
        #region Constants
        /// <summary>
        /// Constants holding dotted identifiers are matched by membership in an activity's
        /// ActivityCode.ValueSets collection. Moving a constant between that group and the
        /// exact-code group below also means changing the comparison that uses it.
        /// </summary>
        private const string Diagnosis_Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";
        private const string Diagnosis_FrailtyDiagnosis = "2.16.840.1.113883.3.464.1003.113.12.1074";
        private const string Diagnosis_AdvancedIllness = "2.16.840.1.113883.3.464.1003.110.12.1082";
        private const string Symptom_FrailtySymptom = "2.16.840.1.113883.3.464.1003.113.12.1075";
        /// <summary>
        /// These five constants are compared with ActivityCode.Code by plain string equality, not
        /// looked up in ValueSets, so an encounter matches only when its code string is exactly one
        /// of them.
        /// </summary>
        private const string EncounterPerformed_MNTgroupeach30minutes = "97804";
        private const string EncounterPerformed_MNTinitialAssessmentInterventionIndividualftf15minutes = "97802";
        private const string EncounterPerformed_MNTReAssessmentInterventionIndividualftf15minutes = "97803";
        private const string EncounterPerformed_MNTReAssessmentSubsequentInterventionIndividualftf15minutes = "G0270";
        private const string EncounterPerformed_MNTReAssessmentSubsequentInterventionIndividualftf30minutes = "G0271";
        private const string EncounterPerformed_NutritionServices = "2.16.840.1.113883.3.464.1003.1006";
        private const string EncounterPerformed_NonacuteInpatient = "2.16.840.1.113883.3.464.1003.101.12.1084";
        private const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";
        private const string EncounterPerformed_Observation = "2.16.840.1.113883.3.464.1003.101.12.1086";
        private const string EncounterPerformed_Outpatient = "2.16.840.1.113883.3.464.1003.101.12.1087";
        private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1025";
        private const string EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1023";
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        private const string LaboratoryTest_HbA1c = "2.16.840.1.113883.3.464.1003.198.12.1013";
        private const string MedicationActive_DementiaMedications = "2.16.840.1.113883.3.464.1003.196.12.1510";
        private const string Intervention_HospiceCareAmbulatory = "2.16.840.1.113762.1.4.1108.15";
        private const string Device_FrailtyDevice = "2.16.840.1.113883.3.464.1003.118.12.1300";
        private const string DischargeStatus_DischargedHealthCareFacilityHospiceCare = "428371000124100";
        private const string DischargeStatus_DischargedHomeHospiceCare = "428361000124107";
        #endregion

        #region Constructors
        public CMS122v12Population1Evaluator() : base()
        {
            Name = "Population1";
        }
        #endregion

        #region Methods
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Initial Population
            // Patient age 18 - 75 years at start of the Measurement Period
            // with diabetes and 
            // at least one outpatient, preventive care, home healthcare services, 
            // nutrition services, or telephone visit during the Measurement Period.
            var hasDiabetes = patient.Diagnosis.Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_Diabetes) && pa.Overlaps(period));
            // The age window is two StartsBeforeStart calls against the period. One uses
            // TemporalBound.Low with offset 18, the other TemporalBound.High with offset 75. They
            // also differ in allowAbutting, so a birth date falling exactly on one edge is treated
            // differently from one on the other edge. Both calls must be true.
            var birthInRange = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, allowAbutting: true) &&
                            patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 75, allowAbutting: false);
            // An encounter counts only if it lies During the period and matches any of seven value
            // sets or five exact codes. Any stops at the first matching encounter. The diabetes
            // diagnosis above is tested with Overlaps rather than During, so the two conditions
            // use different period tests.
            var visitInPeriod = patient.EncountersPerformed.Any(enc => enc.During(period) &&
                            (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NutritionServices) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits) ||
                            enc.ActivityCode.Code == EncounterPerformed_MNTgroupeach30minutes ||
                            enc.ActivityCode.Code == EncounterPerformed_MNTinitialAssessmentInterventionIndividualftf15minutes ||
                            enc.ActivityCode.Code == EncounterPerformed_MNTReAssessmentInterventionIndividualftf15minutes ||
                            enc.ActivityCode.Code == EncounterPerformed_MNTReAssessmentSubsequentInterventionIndividualftf15minutes ||
                            enc.ActivityCode.Code == EncounterPerformed_MNTReAssessmentSubsequentInterventionIndividualftf30minutes));

            // All three conditions are required; if any is false the result is left untouched
            // rather than set to 0.
            if (hasDiabetes && birthInRange && visitInPeriod)
            {
                result.SetPatientPopulation(1);
            }
        }

        /// <summary>
        /// The four helper checks are joined with short-circuit ||, so once one returns true the
        /// later helpers are not evaluated. Reordering them does not change the outcome, only which
        /// helpers run.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Denominator Exclusion
            // Any of the following during the Measurement Period:
            // Age 66 or older in Long Term Care
            // Palliative or Hospice Care
            // Age 66 or older with advanced illness and frailty

            if (patient.AIFrailLTCFIsAge66OlderLivingLongTermNursingHome(period) ||
                patient.PalliativeCareInPeriod(period) ||
                patient.HasHospice(period) ||
                patient.AIFrailLTCFIsAge66OlderWithAdvancedIllnessAndFrailty(period))
            {
                result.SetDenominatorExclusion(1);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Numerator
            // Most recent HbA1c result during the Measurement Period is
            // missing or > 9.0, or no HbA1c test was performed
            // during the Measurement Period.

            var mostRecentLab = patient.LaboratoryTestPerformed
                .Where(ltr => ltr.ActivityCode.ValueSets.Contains(LaboratoryTest_HbA1c) &&
                              ltr.During(period))
                              .MostRecent(ob => ob.EffectiveTime.Low);

            // True only when a most recent HbA1c test exists but carries no Result object or an
            // empty Value. A Value of "  " is not empty, so it is not caught here; it goes to the
            // parse below, where Trim leaves "" and TryParse fails.
            var resultIsNull = mostRecentLab != null && (mostRecentLab.Result == null || string.IsNullOrEmpty(mostRecentLab.Result.Value));
            var glt9 = false;
            // Results flagged IsTypeST are never parsed, so a string-typed result can only reach
            // the numerator through the other two flags. Parsing uses invariant culture with
            // NumberStyles.Float. For example, "9.0" parses to 9.0, which is not greater than 9.0,
            // so glt9 stays false. " 9.5 " trims and parses to 9.5, which sets glt9 to true. "9,5"
            // or ">9" fail to parse and leave glt9 false.
            if (mostRecentLab?.Result != null && !mostRecentLab.Result.IsTypeST && !string.IsNullOrEmpty(mostRecentLab.Result.Value))
            {
                double value;
                if (double.TryParse(mostRecentLab.Result.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    glt9 = value > 9.0;
                }
            }

            // Uses the same HbA1c-in-period filter as mostRecentLab, so this is true exactly when
            // that filtered set is empty.
            var otherTest = !patient.LaboratoryTestPerformed.Any(ltp => ltp.ActivityCode.ValueSets.Contains(LaboratoryTest_HbA1c) && ltp.During(period));

            // Any one of the three flags is enough. A test with an unparseable non-empty value,
            // such as "abc", sets none of them and stays out of the numerator.
            if (resultIsNull || glt9 || otherTest)
            {
                result.SetNumerator(1);
            }
        }
        #endregion

    }
}
