/*
 * Evaluates one patient for a quality-measure population that has two age strata, writing each
 * finding into the shared LogicResult. The initial population, denominator exclusion and numerator
 * steps each rebuild the same qualifying-encounter list and the same earliest alcohol or drug
 * dependence diagnosis from the PatientRoot, so the three copies of those definitions have to stay
 * identical. The initial population needs an age test plus that diagnosis. Exclusion looks for
 * hospice or for related activity checked against the diagnosis with a 60-day bound. The numerator
 * looks for treatment under a 14-day bound after the diagnosis, followed by further activity under
 * 34-day bounds.
 */
using System;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Fills in the population, exclusion and numerator hooks of LogicEvaluator. Apart from what
    /// the constructor sets, it declares only constants, so every result is derived from the
    /// arguments passed in.
    /// </summary>
    public class CMS137v10Population2Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Registers the evaluator name and both strata. The same Stratum1 and Stratum2 constants
        /// are later passed to SetStratum, so the registered names and the names that get recorded
        /// always match.
        /// </summary>
        public CMS137v10Population2Evaluator()
        {
            Name = "Population2";
            AddStratum(Stratum1);
            AddStratum(Stratum2);
        }

        /// <summary>
        /// Uses FirstOrDefault, so a patient with no qualifying diagnosis gets null here and is
        /// left out of the population rather than causing an exception.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Age gate: birth is compared with the period start using a 13-year Low bound and the
            // inclusive flag. The same call appears again as the first half of the Stratum1 test.
            var initialPopulationerror0 = (patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 13, true));
            // Define: validEncounter
            var validEncounter = patient.EncountersPerformed.Where(enc => enc.During(period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DetoxificationVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalInpatientVisitInitial) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))).ToList();
            // Define: firstDiagnosis
            var firstDiagnosis = patient.Diagnosis.Where(d => d.ActivityCode.ValueSets.Contains(Diagnosis_AlcoholDrugDependence) && validEncounter.Any(ve => d.StartsDuring(ve) && d.StartsBeforeEnd(period, TemporalUnit.Day, TemporalBound.Low, 47, true))).OrderBy(x => x.EffectiveTime.Low).FirstOrDefault();
            // firstDiagnosis is the qualifying diagnosis with the earliest EffectiveTime.Low. It
            // is null when no dependence diagnosis both starts during a validEncounter and passes
            // the 47-day StartsBeforeEnd test against the period.
            var initialPopulationerror1 = (initialPopulationerror0 && (firstDiagnosis != null));
            // Initial Population
            var initialPopulationStratum1 = (patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 13, true) && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 18, false));
            // Stratum2 uses an 18-year Low bound with the inclusive flag set. Stratum1 pairs the
            // 13-year gate with an 18-year test on the High bound with the flag cleared. Each
            // matching stratum gets its own SetStratum call, and nothing here forces exactly one
            // of them to match.
            var initialPopulationStratum2 = (patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true));
            if (initialPopulationerror1)
            {
                // The value 1 marks membership. Nothing is written for non-members, so they keep
                // whatever LogicResult holds by default.
                result.SetPatientPopulation(1);
            }
            // Strata are set only for patients in the population, so a stratum is recorded
            // only when SetPatientPopulation is called.
            if (initialPopulationerror1 && initialPopulationStratum1)
            {
                result.SetStratum(Stratum1);
            }
            if (initialPopulationerror1 && initialPopulationStratum2)
            {
                result.SetStratum(Stratum2);
            }
        }

        /// <summary>
        /// Rebuilds validEncounter and firstDiagnosis with the same filters as PatientPopulation.
        /// Here the ordered sequence is read with First, which throws InvalidOperationException
        /// when no diagnosis qualifies.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Define: validEncounter
            var validEncounter = patient.EncountersPerformed.Where(enc => enc.During(period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DetoxificationVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalInpatientVisitInitial) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))).ToList();
            // Define: firstDiagnosis
            var firstDiagnosis = patient.Diagnosis.Where(d => d.ActivityCode.ValueSets.Contains(Diagnosis_AlcoholDrugDependence) && validEncounter.Any(ve => d.StartsDuring(ve) && d.StartsBeforeEnd(period, TemporalUnit.Day, TemporalBound.Low, 47, true))).OrderBy(x => x.EffectiveTime.Low).First();
            var exclusionerror0 = false;
            if (firstDiagnosis != null)
            {
                // The exclusion holds if any of three sources matches under a 60-day High-bound
                // StartsBeforeStart test against firstDiagnosis: a psychotherapy or
                // dependence-treatment intervention, a qualifying encounter that carries its own
                // dependence diagnosis, or an opiate-antagonist medication order. The || chain
                // stops at the first source that matches.
                exclusionerror0 = patient.InterventionPerformed.Any(d => (d.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy) || d.ActivityCode.ValueSets.Contains(InterventionPerformed_AlcoholandDrugDependenceTreatment)) && d.StartsBeforeStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60, true)) || patient.EncountersPerformed.Any(enc =>
                {
                    // The timing test runs first, so the value-set checks are only reached for
                    // encounters that pass it. Unlike validEncounter, this test does not require
                    // the encounter to fall within the period.
                    if (enc.StartsBeforeStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60, true))
                    {
                        // The same nine encounter value sets as validEncounter, repeated inline; a
                        // change to one list has to be copied to the other.
                        if ((enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DetoxificationVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalInpatientVisitInitial) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)))
                        {
                            // Looks at the encounter's own Diagnosis collection, not at
                            // patient.Diagnosis, so the dependence code must be attached to that
                            // encounter.
                            return enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_AlcoholDrugDependence));
                        }
                    }
                    // Reached when the encounter fails the timing test or matches none of the
                    // encounter value sets.
                    return false;
                }) || patient.MedicationsOrdered.Any(d => d.ActivityCode.ValueSets.Contains(MedicationOrder_OpiateAntagonists) && d.StartsBeforeStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60, true));
            }
            // define CohortDenominatorExclusion:
            if (patient.HasHospice(period) | exclusionerror0)
            {
                // The non-short-circuit | means HasHospice is called even when exclusionerror0 is
                // already true.
                result.SetDenominatorExclusion(1);
            }
        }

        /// <summary>
        /// Sets the numerator when any of four engagement patterns is found. It uses First for
        /// firstDiagnosis, so it expects at least one qualifying diagnosis. dtiList1, dtiList2,
        /// timoList and the later lists are lazy LINQ queries, so they are enumerated again inside
        /// each Any and Count that reads them.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Define: validEncounter
            var validEncounter = patient.EncountersPerformed.Where(enc => enc.During(period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DetoxificationVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalInpatientVisitInitial) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))).ToList();
            // Define: firstDiagnosis
            var firstDiagnosis = patient.Diagnosis.Where(d => d.ActivityCode.ValueSets.Contains(Diagnosis_AlcoholDrugDependence) && validEncounter.Any(ve => d.StartsDuring(ve) && d.StartsBeforeEnd(period, TemporalUnit.Day, TemporalBound.Low, 47, true))).OrderBy(x => x.EffectiveTime.Low).First();
            // define DTIList1:
            var dtiList1 = patient.InterventionPerformed.Where(enc => (enc.ActivityCode.ValueSets.Contains(InterventionPerformed_AlcoholandDrugDependenceTreatment) || enc.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy)) && enc.StartsAfterStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 14, true));
            // define DTIList2:
            var dtiList2 = patient.EncountersPerformed.Where(enc => (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)) && enc.StartsAfterStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 14, true));
            // define NotTwoAfterDiagnosis:
            var notTwoAfterDiagnosis = patient.InterventionPerformed.Where(enc => (enc.ActivityCode.ValueSets.Contains(InterventionPerformed_AlcoholandDrugDependenceTreatment) || enc.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy)) && (dtiList1.Any(d => enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, true)) || dtiList2.Any(d => enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, true)))).Count() + patient.EncountersPerformed.Where(enc => (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)) && (dtiList1.Any(d => enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, true)) || dtiList2.Any(d => enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, true)))).Count();
            // Counts interventions plus online or telephone encounters that pass the 34-day
            // StartsAfterStart test against any item in dtiList1 or dtiList2. Because Any is used,
            // each item is counted at most once. Example: one therapy intervention in dtiList1,
            // followed by one telephone visit and one later intervention that both pass the test,
            // gives a count of 2 and sets the flag. With only one follower the count is 1 and the
            // flag stays false.
            var numeratorError1 = notTwoAfterDiagnosis >= 2;
            // define Opioid:
            var opioid = patient.MedicationsOrdered.Where(mo => mo.ActivityCode.ValueSets.Contains(MedicationOrder_OpiateAntagonists) && mo.StartsDuring(period));
            // opioid keeps only opiate-antagonist orders that start during the period. This flag
            // is true when one of them passes the 34-day test against any initiation item in
            // dtiList1 or dtiList2.
            var numeratorError2 = opioid.Any(ct => dtiList1.Any(d => ct.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, true)) || dtiList2.Any(d => ct.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, true)));
            // define TIMOList:
            var timoList = patient.MedicationsOrdered.Where(enc => enc.ActivityCode.ValueSets.Contains(MedicationOrder_OpiateAntagonists) && enc.StartsAfterStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 14, true));
            // define DTIList3:
            var dtiList3 = patient.InterventionPerformed.Where(enc => (enc.ActivityCode.ValueSets.Contains(InterventionPerformed_AlcoholandDrugDependenceTreatment) || enc.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy)) && timoList.Any(d => enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, true)));
            // define DTIList4:
            var dtiList4 = patient.EncountersPerformed.Where(enc => (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)) && timoList.Any(d => enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, true)));
            // define NotTwoAfterOpioidTwo:
            var notTwoAfterOpioidTwo = dtiList3.Count() + dtiList4.Count() >= 2;
            // Mirrors numeratorError1, but the anchors are the opiate-antagonist orders in
            // timoList instead of the treatment-based initiation lists.
            var numeratorError3 = notTwoAfterOpioidTwo;
            // Requires both conditions: an intervention, not an online or telephone encounter,
            // that passes the 34-day test against a timoList order, and an order from opioid that
            // passes the same test against a timoList order. The two matches can be against
            // different timoList entries.
            var numeratorError4 = patient.InterventionPerformed.Any(enc => (enc.ActivityCode.ValueSets.Contains(InterventionPerformed_AlcoholandDrugDependenceTreatment) || enc.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy)) && timoList.Any(d => enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, true))) && opioid.Any(ct => timoList.Any(d => ct.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, true)));
            // define CohortNumerator:
            if (numeratorError1 | numeratorError2 | numeratorError3 | numeratorError4)
            {
                // All four flags are plain booleans computed above, so using | instead of ||
                // changes no result here.
                result.SetNumerator(1);
            }
        }

        /// <summary>
        /// Stratum labels used by the constructor's AddStratum calls and by SetStratum in
        /// PatientPopulation.
        /// </summary>
        public const string Stratum1 = "Stratum 1";
        public const string Stratum2 = "Stratum 2";

        /// <summary>
        /// Value-set identifiers checked through ActivityCode.ValueSets.Contains. An entry matches
        /// when its code carries one of these strings among its value sets.
        /// </summary>
        protected const string Diagnosis_AlcoholDrugDependence = "2.16.840.1.113883.3.464.1003.106.12.1001";
        protected const string EncounterPerformed_DetoxificationVisit = "2.16.840.1.113883.3.464.1003.101.12.1059";
        protected const string EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge = "2.16.840.1.113883.3.464.1003.101.12.1006";
        protected const string EncounterPerformed_DischargeServicesHospitalInpatient = "2.16.840.1.113883.3.464.1003.101.12.1007";
        protected const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.464.1003.101.12.1010";
        protected const string EncounterPerformed_HospitalInpatientVisitInitial = "2.16.840.1.113883.3.464.1003.101.12.1004";
        protected const string EncounterPerformed_HospitalObservationCareInitial = "2.16.840.1.113883.3.464.1003.101.12.1002";
        protected const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
        private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        protected const string InterventionPerformed_AlcoholandDrugDependenceTreatment = "2.16.840.1.113883.3.464.1003.106.12.1005";
        protected const string InterventionPerformed_PsychVisitPsychotherapy = "2.16.840.1.113883.3.526.3.1496";
        protected const string MedicationOrder_OpiateAntagonists = "2.16.840.1.113883.3.464.1003.198.12.1132";
    }
}
