/*
 * Decides, for one patient and one measurement period, whether that patient belongs to the third
 * numerator population of CMS156v12. The population and denominator exclusion tests match the
 * Numerator 2 evaluator: the age test with a 65-year offset, at least one qualifying performed
 * encounter inside the period, and hospice or palliative care as an exclusion. Numerator counts
 * the patient when either Numerator1 or Numerator2 from CMS156v12NumeratorLogic holds. Each method
 * writes 1 to the shared LogicResult only on success and otherwise leaves it untouched; none of
 * the methods calls another.
 */
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Evaluator for Numerator 3 of CMS156v12: patients meeting either Numerator 1 or Numerator 2
    /// </summary>
    public class CMS156v12Numerator3Evaluator : LogicEvaluator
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
        /// These private identifiers feed the encounter predicate in PatientPopulation; they
        /// duplicate the Numerator 2 evaluator's list, so a change to the qualifying encounters has
        /// to be made in both classes to keep the two populations equal.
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
        /// This entry is a single code compared with ActivityCode.Code, not a value set searched in
        /// ActivityCode.ValueSets.
        /// </summary>
        private const string EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code = "99211";
        /// <summary>
        /// These medication and diagnosis identifiers are protected and visible to derived classes;
        /// no method in this class reads them.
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
        public CMS156v12Numerator3Evaluator()
        {
            // The name is what tells this evaluator's output apart from the Population2 evaluator,
            // since both share the same population and exclusion logic.
            Name = "Population3";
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
            // period, years as the unit, the low bound, an offset of 65 and true.
            var age65 = Utils.TemporalOps.StartsBeforeEnd(patient.Birth, period, Utils.TemporalUnit.Year, Utils.TemporalBound.Low, 65, true);
            // An encounter qualifies only if During places it in the period and it matches one of
            // eleven value sets or the code 99211. With no encounters, Any returns false and the
            // patient is not added.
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
            // Age and encounter must both pass. A patient who passes the age test but has only
            // telephone visits dated outside the period fails the encounter check and is left out.
            if (age65 && encounter)
            {
                // The population flag is set only here and only to 1; on failure result is not
                // modified.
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
            // Because || short-circuits, the palliative care check runs only when HasHospice is
            // false; a match on either one excludes the patient.
            if (patient.HasHospice(period) || patient.PalliativeCareInPeriod(period))
            {
                // The exclusion is written only on a match, so a patient without hospice or
                // palliative care leaves result unchanged.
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
            // The right-hand side runs only when the first Numerator2 call returned false, so the
            // !Numerator2 term is always true there. The whole test therefore passes exactly when
            // Numerator1 or Numerator2 holds. For example, Numerator1 true with Numerator2 false
            // counts, and Numerator2 true counts whatever Numerator1 gives.
            if (CMS156v12NumeratorLogic.Numerator2(patient, period) || (CMS156v12NumeratorLogic.Numerator1(patient, period) && !CMS156v12NumeratorLogic.Numerator2(patient, period)))
            {
                // When neither numerator condition holds, no numerator value is written for this
                // population.
                result.SetNumerator(1);
            }
        }
    }
}
