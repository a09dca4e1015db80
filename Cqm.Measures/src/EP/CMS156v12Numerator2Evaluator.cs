/*
 * Decides, for one patient and one measurement period, whether that patient belongs to the second
 * numerator population of CMS156v12. PatientPopulation admits the patient when two things hold:
 * the age test built from the birth date with a 65-year offset passes, and at least one performed
 * encounter inside the period matches one of the listed encounter value sets or the code 99211.
 * DenominatorExclusion flags hospice or palliative care in the period. Numerator passes the
 * decision entirely to CMS156v12NumeratorLogic.Numerator2. Each method writes 1 to the shared
 * LogicResult only when its test passes and otherwise leaves the result untouched; none of the
 * methods calls another.
 */
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Evaluator for Numerator 2 of CMS156v12
    /// </summary>
    public class CMS156v12Numerator2Evaluator : LogicEvaluator
    {
        // Encounter Performed: Discharge Services - Nursing Facility 2.16.840.1.113883.3.464.1003.101.12.1013
        // Nursing Facility Visit 2.16.840.1.113883.3.464.1003.101.12.1012
        // Care Services in Long-Term Residential Facility 2.16.840.1.113883.3.464.1003.101.12.1014
        // Office Visit 2.16.840.1.113883.3.464.1003.101.12.1001
        // Preventive Care Services-Established Office Visit, 18 and Up 2.16.840.1.113883.3.464.1003.101.12.1025
        // Preventive Care Services - Initial Office Visit, 18 and Up 2.16.840.1.113883.3.464.1003.101.12.1023
        // Home Healthcare Services 2.16.840.1.113883.3.464.1003.101.12.1016
        // Annual Wellness Visit 2.16.840.1.113883.3.526.3.1240
        // Encounter, Performed: Ophthalmologic Outpatient Visit 2.16.840.1.113883.3.464.1003.101.11.1206
        // Online Assessments 2.16.840.1.113883.3.464.1003.101.12.1089
        // Telephone Visits 2.16.840.1.113883.3.464.1003.101.12.1080
        // Office or other outpatient visit for the evaluation and management of an established patient	99211
        private const string EncounterPerformed_DischargeServicesNursingFacility = "2.16.840.1.113883.3.464.1003.101.12.1013";
        /// <summary>
        /// These private encounter constants are the value set identifiers that PatientPopulation
        /// tests against each encounter's ActivityCode.ValueSets, so adding or removing a
        /// qualifying encounter type means changing both the constant list and the Any predicate
        /// below.
        /// </summary>
        private const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";
        private const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EnccounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
        private const string EnccounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        private const string EnccounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        private const string EnccounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        private const string EnccounterPerformed_OphthalmologicOutpatientVisit = "2.16.840.1.113883.3.464.1003.101.11.1206";
        private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
        private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        /// <summary>
        /// Unlike the constants above, this value is compared against ActivityCode.Code directly
        /// rather than looked up in ValueSets, so it matches a single code and not a value set.
        /// </summary>
        private const string EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code = "99211";
        /// <summary>
        /// The medication and diagnosis identifiers are protected, so classes derived from this
        /// evaluator can read them; within this class no method refers to them.
        /// </summary>
        protected const string MedicationOrder_Benzodiazepine = "2.16.840.1.113883.3.464.1003.196.12.1522";
        protected const string MedicationOrder_AntiInfectivesOther = "2.16.840.1.113883.3.464.1003.196.12.1481";
        protected const string MedicationOrder_Antipsychotic = "2.16.840.1.113883.3.464.1003.196.12.1523";
        protected const string MedicationOrder_AnticholinergicsAntiParkinsonAgents = "2.16.840.1.113883.3.464.1003.1049";
        protected const string MedicationOrder_AnticholinergicsFirstGenerationAntihistamines = "2.16.840.1.113883.3.464.1003.1043";
        protected const string MedicationOrder_Antispasmodics = "2.16.840.1.113883.3.464.1003.1050";
        protected const string MedicationOrder_Antithrombotic = "2.16.840.1.113883.3.464.1003.1051";
        protected const string MedicationOrder_CardiovascularAlphaAgonistsCentral = "2.16.840.1.113883.3.464.1003.1052";
        protected const string MedicationOrder_CardiovascularOther = "2.16.840.1.113883.3.464.1003.1053";
        protected const string MedicationOrder_CentralNervousSystemAntidepressants = "2.16.840.1.113883.3.464.1003.1054";
        protected const string MedicationOrder_CentralNervousSystemBarbiturates = "2.16.840.1.113883.3.464.1003.1055";
        protected const string MedicationOrder_CentralNervousSystemOther = "2.16.840.1.113883.3.464.1003.1057";
        protected const string MedicationOrder_CentralNervousSystemVasodilators = "2.16.840.1.113883.3.464.1003.1056";
        protected const string MedicationOrder_Digoxin = "2.16.840.1.113883.3.464.1003.1065";
        protected const string MedicationOrder_Doxepin = "2.16.840.1.113883.3.464.1003.1067";
        protected const string MedicationOrder_EndocrineSystemEstrogensProgestins = "2.16.840.1.113883.3.464.1003.1058";
        protected const string MedicationOrder_EndocrineSystemOther = "2.16.840.1.113883.3.464.1003.1060";
        protected const string MedicationOrder_EndocrineSystemSulfonylureaslongDration = "2.16.840.1.113883.3.464.1003.1059";
        protected const string MedicationOrder_NonbenzodiazepineHypnotics = "2.16.840.1.113883.3.464.1003.196.12.1480";
        protected const string MedicationOrder_PainMedicationsOther = "2.16.840.1.113883.3.464.1003.1063";
        protected const string MedicationOrder_PainMedicationsSkeletalMuscleRelaxants = "2.16.840.1.113883.3.464.1003.1062";
        protected const string MedicationOrder_Reserpine = "2.16.840.1.113883.3.464.1003.1044";
        protected const string Diagnosis_AlcoholWithdrawal = "2.16.840.1.113883.3.464.1003.105.12.1209";
        protected const string Diagnosis_BenzodiazepineWithdrawal = "2.16.840.1.113883.3.464.1003.105.12.1208";
        protected const string Diagnosis_BipolarDisorder = "2.16.840.1.113883.3.464.1003.105.12.1157";
        protected const string Diagnosis_GeneralizedAnxietyDisorder = "2.16.840.1.113883.3.464.1003.105.12.1210";
        protected const string Diagnosis_OtherBipolarDisorder = "2.16.840.1.113883.3.464.1003.105.12.1204";
        protected const string Diagnosis_REMSleepBehaviorDisorder = "2.16.840.1.113883.3.464.1003.105.12.1207";
        protected const string Diagnosis_Schizophrenia = "2.16.840.1.113883.3.464.1003.105.12.1205";
        protected const string Diagnosis_SeizureDisorder = "2.16.840.1.113883.3.464.1003.105.12.1206";

        /// <summary>
        /// Class constructor, initializes the name property
        /// </summary>
        public CMS156v12Numerator2Evaluator()
        {
            // Only this name and the Numerator method set this evaluator apart from
            // CMS156v12Numerator3Evaluator, whose population and exclusion logic is the same.
            Name = "Population2";
        }

        /// <summary>
        /// Determines if the patient is a member of the population using "Patient Population Logic"
        /// </summary>
        /// <param name="subject">The measure subject</param>
        /// <param name="calculation">The measure scoring</param>
        /// <param name="patient">The patient to evaluate</param>
        /// <param name="period">The measurement period</param>
        /// <param name="result">The result of the evaluation</param>
        public override void PatientPopulation(Models.Core.MeasureSubject subject, Models.Core.MeasureScoring calculation, Models.Core.PatientRoot patient, Models.Core.MeasurementPeriod period, Models.Core.LogicResult result)
        {
            // The age flag comes from TemporalOps.StartsBeforeEnd, called with the birth date, the
            // period, TemporalUnit.Year, TemporalBound.Low, an offset of 65 and true; what those
            // last arguments mean is decided inside TemporalOps.
            var age65 = Utils.TemporalOps.StartsBeforeEnd(patient.Birth, period, Utils.TemporalUnit.Year, Utils.TemporalBound.Low, 65, true);
            // Any stops at the first qualifying encounter, and an empty EncountersPerformed list
            // gives false, which keeps the patient out of the population. Inside the predicate the
            // During check runs first, so an encounter outside the period never reaches the eleven
            // value set lookups or the 99211 code comparison.
            var encounter = patient.EncountersPerformed
                .Any(e => Utils.TemporalOps.During(e, period) &&
                           (e.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                            e.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesNursingFacility) ||
                            e.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) ||
                            e.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) ||
                            e.ActivityCode.ValueSets.Contains(EnccounterPerformed_OphthalmologicOutpatientVisit) ||
                            e.ActivityCode.ValueSets.Contains(EnccounterPerformed_HomeHealthcareServices) ||
                            e.ActivityCode.ValueSets.Contains(EnccounterPerformed_AnnualWellnessVisit) ||
                            e.ActivityCode.ValueSets.Contains(EnccounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) ||
                            e.ActivityCode.ValueSets.Contains(EnccounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp) ||
                            e.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                            e.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits) ||
                            e.ActivityCode.Code == EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code));
            // Both conditions must hold. For example, a patient who passes the age test but whose
            // only qualifying encounter falls outside the period gets encounter false, and so is
            // not added.
            if (age65 && encounter)
            {
                // The population is only ever set to 1 here; when the test fails, nothing is
                // written, so result keeps whatever value it already had.
                result.SetPatientPopulation(1);
            }
        }

        /// <summary>
        /// Determines if the patient qualifies as a denominator exclusion using "Denominator Exclusion Logic"
        /// </summary>
        /// <param name="subject">The measure subject</param>
        /// <param name="patient">The patient to evaluate</param>
        /// <param name="period">The measurement period</param>
        /// <param name="result">The result of the evaluation</param>
        public override void DenominatorExclusion(Models.Core.MeasureSubject subject, Models.Core.PatientRoot patient, Models.Core.MeasurementPeriod period, Models.Core.LogicResult result)
        {
            // The || short-circuits, so PalliativeCareInPeriod is evaluated only when HasHospice
            // returns false; either one alone is enough to exclude the patient.
            if (patient.HasHospice(period) || patient.PalliativeCareInPeriod(period))
            {
                // As with the population, the exclusion is written only on a match and never
                // cleared.
                result.SetDenominatorExclusion(1);
            }
        }

        /// <summary>
        /// Determines if the patient has passed the measure using "Numerator Logic"
        /// </summary>
        /// <param name="subject">The measure subject</param>
        /// <param name="patient">The patient to evaluate</param>
        /// <param name="period">The measurement period</param>
        /// <param name="result">The result of the evaluation</param>
        public override void Numerator(Models.Core.MeasureSubject subject, Models.Core.PatientRoot patient, Models.Core.MeasurementPeriod period, Models.Core.LogicResult result)
        {
            // The numerator decision lives entirely in the shared CMS156v12NumeratorLogic class,
            // so this evaluator and the Numerator 3 evaluator stay consistent for the Numerator2
            // case.
            if (CMS156v12NumeratorLogic.Numerator2(patient, period))
            {
                // A patient who fails Numerator2 gets no numerator write at all from this method.
                result.SetNumerator(1);
            }
        }
    }
}
