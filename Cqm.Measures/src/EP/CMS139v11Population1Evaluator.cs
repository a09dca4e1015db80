/*
 * Decides, for one patient and measurement period, whether the patient falls in the fall-screening
 * population, is excluded for hospice, and meets the numerator. PatientPopulation requires both a
 * 65-year age gate and at least one qualifying encounter in the period. DenominatorExclusion rests
 * on the hospice check alone, and Numerator needs one non-negated fall screening during the
 * period.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using System.Linq;

namespace Cqm.Measures.EP
{
    public class CMS139v11Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// All of these are value set identifiers, and every comparison in this class goes through
        /// ActivityCode.ValueSets.Contains, never through an exact code.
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
        private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
        private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        private const string EncounterPerformed_PhysicalTherapyEvaluation = "2.16.840.1.113883.3.526.3.1022";
        private const string EncounterPerformed_OccupationalTherapyEvaluation = "2.16.840.1.113883.3.526.3.1011";

        public CMS139v11Population1Evaluator()
            : base()
        {
            Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Birth is compared with the period's low bound through TemporalOps.StartsBeforeStart,
            // here with a 65-year offset.
            var Occurrence161111 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 65);
            // One matching encounter during the period is enough, since this uses Any rather than
            // a count; evaluation stops at the first match.
            var OutcomeEvent161117 = patient.EncountersPerformed.Any(enc => (TemporalOps.During(enc, period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesNursingFacility) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesndividualCounseling) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesLongTermResidentialFacility) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18Up) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18Up) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AudiologyVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OphthalmologicalServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PhysicalTherapyEvaluation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OccupationalTherapyEvaluation))));

            // Both parts are required: a patient who passes the age test but whose only encounters
            // fall outside the period, or match none of the value sets, gets no population value.
            if (Occurrence161111 && OutcomeEvent161117)
            {
                result.SetPatientPopulation(1);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Hospice during the period is the only exclusion tested.
            if (patient.HasHospice(period))
            {
                result.SetDenominatorExclusion(1);
            }
        }

        /// <summary>
        /// Negated screenings are skipped, and so is a screening outside the period, even when it
        /// is the patient's only one.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Any fall screening done in the period meets the measure; unlike the tobacco
            // screening, its result is not checked.
            if (patient.AssessmentPerformed.Any(rca => (!rca.Negation && TemporalOps.During(rca, period) && rca.ActivityCode.ValueSets.Contains(AssessmentPerformed_FallScreening))))
            {
                result.SetNumerator(1);
            }
        }
    }
}
