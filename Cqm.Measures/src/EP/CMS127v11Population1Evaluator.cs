/*
 * Decides, for one patient and measurement period, whether the patient enters the initial
 * population, is excluded from the denominator, or meets the numerator. Each positive answer is
 * recorded on the shared LogicResult. Each of the three overrides reads only the patient record
 * and the period and writes a flag of 1 through its own setter, so they share no state inside the
 * class. Encounters and vaccination events qualify when their activity code belongs to one of the
 * value-set identifiers held as constants and the event passes a temporal test against the period.
 */
using System;
using Cqm.Models.Core;
using Cqm.Measures.Utils;
using System.Linq;

namespace Cqm.Measures.EP
{
    // MEASURE CMS127v11
    // POPULATION 1

    //define "Initial Population":
    //   AgeInYearsAt(start of "Measurement Period") >= 66
    //     and exists "Office Visit"

    //define "Denominator":
    //    "Initial Population"

    //define "Denominator Exclusions":
    //    "Hospice Encounter"

    //define "Numerator":
    //    "Pneumococcal Vaccination"

    public class CMS127v11Population1Evaluator : LogicEvaluator
    {
        // Value Sets
        private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18Up = "2.16.840.1.113883.3.464.1003.101.12.1025";
        private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18Up = "2.16.840.1.113883.3.464.1003.101.12.1023";
        private const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
        private const string EncounterPerformed_DischargeServicesNursingFacility = "2.16.840.1.113883.3.464.1003.101.11.1065";
        private const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";
        private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
        private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        /// <summary>
        /// Unlike the other constants, this one is compared with the activity code itself rather
        /// than looked up in its value-set list, so it matches only that exact code string.
        /// </summary>
        private const string EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient = "99211";
        private const string ImmunizationAdministered_AdultPneumococcalVaccine = "2.16.840.1.113883.3.464.1003.1161";
        private const string ProcedurePerformed_AdultPneumococcalVaccineAdministered = "2.16.840.1.113883.3.464.1003.1162";

        public CMS127v11Population1Evaluator()
        {
            // Name is set to the same label that the other Population1 evaluators in these
            // measures use.
            Name = "Population1";
        }

        /// <summary>
        /// Both conditions must hold: a birth-date test against the start of the period with a
        /// 66-year offset, and at least one encounter that falls during the period and carries a
        /// qualifying code. The &amp;&amp; short-circuits, so the encounter list is scanned only
        /// when the age test passes.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // DEFINE: Initial Population
            var defineInitialPopulation =
                TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 66, true) &&

                patient.EncountersPerformed.Any(
                    enc =>
                        TemporalOps.During(enc, period) &&
                        (
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18Up) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18Up) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesNursingFacility) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits) ||
                            enc.ActivityCode.Code == EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient
                        )
                )
                ;

            // A patient who fails either part leaves the result untouched rather than having it
            // set to 0.
            if (defineInitialPopulation)
            {
                result.SetPatientPopulation(1);
            }
        }

        /// <summary>
        /// The patient is excluded when the patient model reports hospice care for the period; no
        /// other exclusion is checked here.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // DEFINE: Denominator Exclusions
            var defineDenominatorExcusions = patient.HasHospice(period);

            if (defineDenominatorExcusions)
            {
                result.SetDenominatorExclusion(1);
            }
        }

        /// <summary>
        /// An adult pneumococcal immunization or an adult pneumococcal vaccine procedure satisfies
        /// the vaccination check. Each event must carry the matching value set and pass either of
        /// two temporal tests against the period, StartsBeforeEnd with a zero-minute offset or
        /// StartsConcurrent.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            //         define "Numerator":
            //"Pneumococcal Vaccination"

            //define "Pneumococcal Vaccination":
            //["Immunization, Administered": "Adult Pneumococcal Vaccine"] IP
            //    where IP.relevantPeriod during "Measurement Period"

            //union ["Procedure, Performed": "Adult Pneumococcal Vaccine Administered"] PP
            //    where PP.relevantPeriod during "Measurement Period"

            var definePneumococcalVaccination = patient.ImmunizationAdministered.Any(
                rca =>
                    (TemporalOps.StartsBeforeEnd(rca, period, TemporalUnit.Minute, TemporalBound.Low, 0, false) ||
                    TemporalOps.StartsConcurrent(rca, period)) &&
                    rca.ActivityCode.ValueSets.Contains(ImmunizationAdministered_AdultPneumococcalVaccine))
                || patient.ProceduresPerformed.Any(
                           pro =>
                               (TemporalOps.StartsBeforeEnd(pro, period, TemporalUnit.Minute, TemporalBound.Low, 0, false) ||
                               TemporalOps.StartsConcurrent(pro, period)) &&
                               pro.ActivityCode.ValueSets.Contains(ProcedurePerformed_AdultPneumococcalVaccineAdministered)
                       )
                ;

            // This second birth-date test uses a 60-year offset against the period start and gates
            // the numerator together with the vaccination check; both must hold before the flag is
            // set.
            var numeratorStart65 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 60, true);

            //define Numerator:
            if (numeratorStart65 && definePneumococcalVaccination)
            {
                result.SetNumerator(1);
            }
        }
    } 
}
