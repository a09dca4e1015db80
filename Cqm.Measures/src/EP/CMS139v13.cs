/*
 * Scores the CMS139v13 measure as a single patient-based proportion population. CMS139v13Evaluator
 * registers one CMS139v13Population1Evaluator. That evaluator puts patients aged 65 or more at the
 * period start who have at least one listed encounter during the period into the initial
 * population. It excludes patients with hospice in the period and counts those with a non-negated
 * fall screening in the period. Each criterion reads the patient record directly, with no shared
 * query object, so the overrides do not depend on one another's call order.
 */
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Models.Core;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS139v13Evaluator : MeasureEvaluator
    {
        public CMS139v13Evaluator()
        {
            MeasureId = "CMS139v13";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;

            AddLogic(new CMS139v13Population1Evaluator());
        }
    }

    public class CMS139v13Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// The screening value set is matched only by the numerator; every other constant belongs
        /// to the encounter list checked in PatientPopulation.
        /// </summary>
        private const string AssessmentPerformed_FallScreening = "2.16.840.1.113883.3.464.1003.118.12.1028";
        private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        private const string EncounterPerformed_AudiologyVisit = "2.16.840.1.113883.3.464.1003.101.12.1066";
        private const string EncounterPerformed_CareServicesLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
        private const string EncounterPerformed_DischargeServicesNursingFacility = "2.16.840.1.113883.3.464.1003.101.12.1013";
        private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        private const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_OphthalmologicalServices = "2.16.840.1.113883.3.526.3.1285";
        private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18Up = "2.16.840.1.113883.3.464.1003.101.12.1025";
        private const string EncounterPerformed_PreventiveCareServicesndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
        private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18Up = "2.16.840.1.113883.3.464.1003.101.12.1023";
        private const string EncounterPerformed_VirtualEncounters = "2.16.840.1.113883.3.464.1003.101.12.1089";
        private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        private const string EncounterPerformed_PhysicalTherapyEvaluation = "2.16.840.1.113883.3.526.3.1022";
        private const string EncounterPerformed_OccupationalTherapyEvaluation = "2.16.840.1.113883.3.526.3.1011";

        public CMS139v13Population1Evaluator() : base()
        {
            Name = "Population1";
        }

        /// <summary>
        /// Hospice during the period excludes the patient whatever the screening status.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (patient.HasHospice(period))
                result.SetDenominatorExclusion(1);
        }

        /// <summary>
        /// Screenings flagged with Negation are skipped; the numerator checks neither age nor
        /// encounters and relies on the population step for those.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Any fall screening done within the measurement period is enough to meet the numerator.
            // Neither the result value nor which screening came last matters.
            if (patient.AssessmentPerformed.Any(ap => !ap.Negation && ap.During(period) && ap.HasActivity(AssessmentPerformed_FallScreening)))
                result.SetNumerator(1);
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Age is measured at the period start, so a patient who turns 65 partway through the
            // period is not included; one encounter of any listed type during the period is
            // enough.
            if (patient.AgeAtStart(period) >= 65 && patient.EncountersDuring(period, new string[] 
            {
                EncounterPerformed_OfficeVisit,
                EncounterPerformed_AnnualWellnessVisit,
                EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18Up,
                EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18Up,
                EncounterPerformed_HomeHealthcareServices,
                EncounterPerformed_OphthalmologicalServices,
                EncounterPerformed_PreventiveCareServicesndividualCounseling,
                EncounterPerformed_DischargeServicesNursingFacility,
                EncounterPerformed_NursingFacilityVisit,
                EncounterPerformed_CareServicesLongTermResidentialFacility,
                EncounterPerformed_AudiologyVisit,
                EncounterPerformed_TelephoneVisits,
                EncounterPerformed_VirtualEncounters,
                EncounterPerformed_PhysicalTherapyEvaluation,
                EncounterPerformed_OccupationalTherapyEvaluation
            }).Any())
                result.SetPatientPopulation(1);
        }
    }
}
