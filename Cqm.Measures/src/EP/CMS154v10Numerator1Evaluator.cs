/*
 * Scores an episode-based population of outpatient visits. A visit counts as one case when it
 * falls within the measurement period, its code is in one of sixteen encounter value sets, and an
 * upper respiratory infection diagnosis is tied to it. PatientPopulation stores that visit list in
 * result.Encounters under OutpatientVisits and assigns age strata. DenominatorExclusion reads the
 * same list, removes excluded visits from it and records how many it removed. Numerator then
 * counts over what remains. The shared list key is the only state passed between the methods, and
 * the later two steps index it directly, so they depend on PatientPopulation having stored it.
 */
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS154v10Numerator1Evaluator : LogicEvaluator
    {
        // start valuesets
        public const string Diagnosis_ComorbidConditionsforRespiratoryConditions = "2.16.840.1.113883.3.464.1003.102.12.1025";
        public const string Diagnosis_CompetingConditionsforRespiratoryConditions = "2.16.840.1.113883.3.464.1003.102.12.1017";
        public const string Diagnosis_UpperRespiratoryInfection = "2.16.840.1.113883.3.464.1003.102.12.1022";
        public const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.464.1003.101.12.1010";
        public const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        public const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        public const string EncounterPerformed_HospitalObservationCareInitial = "2.16.840.1.113883.3.464.1003.101.12.1002";
        public const string EncounterPerformed_MedicalDisabilityExam = "2.16.840.1.113883.3.464.1003.101.12.1073";
        public const string EncounterPerformed_Observation = "2.16.840.1.113883.3.464.1003.101.12.1086";
        public const string EncounterPerformed_ObservationCareDischargeDayManagement_CPT = "99217";
        public const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        public const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
        public const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
        public const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
        public const string EncounterPerformed_PreventiveCareServicesGroupCounseling = "2.16.840.1.113883.3.464.1003.101.12.1027";
        public const string EncounterPerformed_PreventiveCareServicesOther = "2.16.840.1.113883.3.464.1003.101.12.1030";
        public const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
        public const string EncounterPerformed_PreventiveCareServicesIndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
        public const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        public const string EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
        public const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        public const string InterventionOrder_Hospicecareambulatory = "2.16.840.1.113762.1.4.1108.15";
        public const string InterventionPerformed_Hospicecareambulatory = "2.16.840.1.113762.1.4.1108.15";
        public const string MedicationActive_AntibioticMedicationsforPharyngitis = "2.16.840.1.113883.3.464.1003.196.12.1001";
        public const string MedicationOrder_AntibioticMedicationsforPharyngitis = "2.16.840.1.113883.3.464.1003.196.12.1001";
        private const string DischargeStatus_DischargedHealthCareFacilityHospiceCare = "428371000124100";
        private const string DischargeStatus_DischargedHomeHospiceCare = "428361000124107";
        // end valuesets

        public const string Stratum1 = "Stratum 1";

        public const string Stratum2 = "Stratum 2";

        public const string Stratum3 = "Stratum 3";

        /// <summary>
        /// Key for the visit list in result.Encounters. Stratum entries prepend the stratum name
        /// with no separator, giving keys such as "Stratum 1OutpatientVisits".
        /// </summary>
        public const string OutpatientVisits = "OutpatientVisits";

        /// <summary>
        /// Registers the three strata by name; PatientPopulation passes these same constants to
        /// SetStratum.
        /// </summary>
        public CMS154v10Numerator1Evaluator()
        {
            Name = "Population1";

            AddStratum(Stratum1);
            AddStratum(Stratum2);
            AddStratum(Stratum3);
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // First pass keeps encounters lying within the period whose code belongs to any listed
            // set. Where tests each encounter once, so a visit in several sets still appears once.
            var outpatientVisits = patient
                .EncountersPerformed
                .Where(enc => TemporalOps.During(enc, period) &&
                    (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentVisit) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_MedicalDisabilityExam) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_Observation) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesGroupCounseling) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesIndividualCounseling) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesOther)))
                .ToList();

            // Second pass keeps a visit only if some upper respiratory infection diagnosis starts
            // during it, or passes OverlapsBefore against it. Diagnoses are rescanned for every
            // visit, so one diagnosis can qualify several visits.
            outpatientVisits = outpatientVisits
                .Where(enc => patient
                    .Diagnosis
                    .Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_UpperRespiratoryInfection) &&
                        (TemporalOps.StartsDuring(d, enc) || d.OverlapsBefore(enc))))
                .ToList();

            // Minimum age only: birth at least 3 months before the period start; the population
            // itself has no upper age limit.
            var patientAge = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Month, TemporalBound.Low, 3);

            // The population count is the number of visits rather than 1, so a patient with three
            // qualifying visits adds 3. When there are no visits, nothing is stored under
            // OutpatientVisits.
            if (patientAge && outpatientVisits.Any())
            {
                result.Encounters.Add(OutpatientVisits, outpatientVisits);
                result.SetPatientPopulation((uint)outpatientVisits.Count);
            }

            // Stratum 1 runs from 3 months up to 17 years at the period start. Its High bound
            // omits the flag that Stratum 2 passes as false.
            var outpatientStratum1 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Month, TemporalBound.Low, 3) && TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 17);

            if (patientAge && outpatientStratum1)
            {
                result.Encounters.Add(Stratum1 + OutpatientVisits, outpatientVisits);
                result.SetStratum(Stratum1);
            }

            // Stratum 2 runs from 18 to 64 years: the birth must fall less than 65 years before
            // the period start, where Stratum 3 begins.
            var outpatientStratum2 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 18) && TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 65, false);

            if (patientAge && outpatientStratum2)
            {
                result.Encounters.Add(Stratum2 + OutpatientVisits, outpatientVisits);
                result.SetStratum(Stratum2);
            }

            // Stratum 3 has only a lower bound. A patient born exactly 65 years before the period
            // start lands here and not in Stratum 2, whose exclusive High 65 bound rejects that
            // patient.
            var outpatientStratum3 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 65);

            if (patientAge && outpatientStratum3)
            {
                result.Encounters.Add(Stratum3 + OutpatientVisits, outpatientVisits);
                result.SetStratum(Stratum3);
            }
        }

        /// <summary>
        /// Judges each stored visit on its own and drops excluded visits from the stored list, so
        /// any later reader of OutpatientVisits sees only the rest.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // A visit is excluded when any of four conditions holds. First, an active antibiotic
            // overlaps the 30 days up to the visit start; a visit starting on day 40 gives a
            // window of day 10 to day 40. Second, a competing diagnosis starts with the visit or
            // passes StartsAfterStart with a 3-day High bound. Third, a comorbid diagnosis starts
            // in the year ending at the visit start. Fourth, HasHospice holds for the period. That
            // last test ignores the visit, so when it holds, every stored visit is excluded.
            var denominatorExclusions = result.Encounters[OutpatientVisits]
                .Where(enc =>
                    patient.MedicationsActive.Any(pa => pa.ActivityCode.ValueSets.Contains(MedicationActive_AntibioticMedicationsforPharyngitis) && TemporalOps.Overlaps(pa, new EventRef() { EffectiveTime = new DateRangeRef() { Low = enc.EffectiveTime.Low.AddDays(-30), High = enc.EffectiveTime.Low } })) ||
                    patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_CompetingConditionsforRespiratoryConditions) && (TemporalOps.StartsConcurrent(d, enc) || TemporalOps.StartsAfterStart(d, enc, TemporalUnit.Day, TemporalBound.High, 3))) ||
                    patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_ComorbidConditionsforRespiratoryConditions) && TemporalOps.StartsDuring(d, new EventRef() { EffectiveTime = new DateRangeRef() { Low = enc.EffectiveTime.Low.AddYears(-1), High = enc.EffectiveTime.Low } })) ||
                    patient.HasHospice(period)
                ).ToList();

            // The recorded exclusion count equals the number of removed visits. With none
            // excluded, SetDenominatorExclusion is not called.
            if (denominatorExclusions.Count() > 0)
            {
                // Loops over the separate ToList result, so removing entries from the stored list
                // does not disturb this iteration.
                foreach (var enc in denominatorExclusions)
                {
                    result.Encounters[OutpatientVisits].Remove(enc);
                }
                result.SetDenominatorExclusion((uint)denominatorExclusions.Count());
            }
        }

        /// <summary>
        /// Adds one for each stored visit with no antibiotic order passing StartsAfterStart, with a
        /// 3-day High bound, against that visit. When no visit qualifies, SetNumerator is not
        /// called at all.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var antibioticsDuringVisit = result
                .Encounters[OutpatientVisits]
                .Count(enc => !patient.MedicationsOrdered.Any(mo => mo.ActivityCode.ValueSets.Contains(MedicationOrder_AntibioticMedicationsforPharyngitis) && TemporalOps.StartsAfterStart(mo, enc, TemporalUnit.Day, TemporalBound.High, 3)));

            if (antibioticsDuringVisit > 0)
            {
                result.SetNumerator((uint)antibioticsDuringVisit);
            }
        }
    }
}
