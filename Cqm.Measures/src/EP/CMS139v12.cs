using System;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Proportion measure over the population with one logic block.
    /// </summary>
    public class CMS139v12Evaluator : MeasureEvaluator
    {
        public CMS139v12Evaluator() : base()
        {
            MeasureId = "CMS139v12";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;

            AddLogic(new CMS139v12Population1Evaluator());
        }
    }

    /// <summary>
    /// Population 1 of CMS139v12: fall risk screening for older adults.
    /// </summary>
    public class CMS139v12Population1Evaluator : LogicEvaluator
    {
        #region Constants
        #region ValueSets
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
        #endregion
        #endregion

        public CMS139v12Population1Evaluator() : base()
        {
            Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Birth must start at least 65 years before the start of the measurement period.
            var ageCondition = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 65);
            // Unlike CMS138, a single qualifying encounter in the period is enough, so Any is used
            // instead of a count.
            var qualifyingEncounter = patient
                                     .EncountersPerformed
                                     .Any(enc => enc.During(period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesNursingFacility) ||
                                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesndividualCounseling) ||
                                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) ||
                                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesLongTermResidentialFacility) ||
                                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18Up) ||
                                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18Up) ||
                                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) ||
                                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AudiologyVisit) ||
                                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OphthalmologicalServices) ||
                                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits) ||
                                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PhysicalTherapyEvaluation) ||
                                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OccupationalTherapyEvaluation)));

            // Both age and at least one qualifying encounter are required for the initial
            // population.
            if (ageCondition && qualifyingEncounter)
            {
                result.SetPatientPopulation();
            }
        }

        /// <summary>
        /// Hospice care during the period is the only exclusion checked here.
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
            // Any fall screening done in the period meets the goal; its result is not checked.
            var hasScreening = patient
                                .AssessmentPerformed
                                .Any(rca => !rca.Negation && rca.During(period) && rca.ActivityCode.ValueSets.Contains(AssessmentPerformed_FallScreening));

            if (hasScreening)
            {
                result.SetNumerator();
            }
        }
    }
}
