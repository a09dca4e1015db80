/*
 * Computes an encounter-based population. PatientPopulation gathers encounters in the period that
 * match two literal codes or listed value sets and that coincide with a diagnosis from the upper
 * respiratory infection set. It stores them in result.Encounters under OutpatientVisits and under
 * one key per age stratum. DenominatorExclusion and Numerator both read the OutpatientVisits list,
 * so PatientPopulation must run first. DenominatorExclusion removes excluded encounters from that
 * same list, and Numerator counts those left that lack a matching antibiotic order, so exclusion
 * must come before the numerator for removed encounters to be skipped. Counts are per encounter,
 * not per patient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Logic for one population of the measure. The constructor fixes its name and strata, and the
    /// three overrides fill a shared LogicResult.
    /// </summary>
    public class CMS154v11Numerator1Evaluator : LogicEvaluator
    {
        #region Value Set IDs

        /// <summary>
        /// Each value set OID below is tested with ActivityCode.ValueSets.Contains, so a record
        /// qualifies when its code carries that OID tag; the code itself is not compared.
        /// </summary>
        public const string Diagnosis_ComorbidConditionsforRespiratoryConditions = "2.16.840.1.113883.3.464.1003.102.12.1025";
        public const string Diagnosis_CompetingConditionsforRespiratoryConditions = "2.16.840.1.113883.3.464.1003.102.12.1017";
        public const string Diagnosis_UpperRespiratoryInfection = "2.16.840.1.113883.3.464.1003.102.12.1022";
        public const string EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit = "2.16.840.1.113883.3.464.1003.101.12.1010";
        public const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        public const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        public const string EncounterPerformed_HospitalObservationCareInitial = "2.16.840.1.113883.3.464.1003.101.12.1002";
        public const string EncounterPerformed_MedicalDisabilityExam = "2.16.840.1.113883.3.464.1003.101.12.1073";
        public const string EncounterPerformed_Observation = "2.16.840.1.113883.3.464.1003.101.12.1086";
        /// <summary>
        /// These two are plain codes, not OIDs. PatientPopulation compares ActivityCode.Code
        /// directly with the literals "99217" and "99429" rather than with these constants.
        /// </summary>
        public const string EncounterPerformed_ObservationCareDischargeDayManagement_CPT = "99217";
        public const string EncounterPerformed_UnlistedPreventiveMedicineService = "99429";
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
        /// <summary>
        /// The order and performed names share one OID, as do the two antibiotic constants below,
        /// so either name matches the same tagged codes.
        /// </summary>
        public const string InterventionOrder_Hospicecareambulatory = "2.16.840.1.113762.1.4.1108.15";
        public const string InterventionPerformed_Hospicecareambulatory = "2.16.840.1.113762.1.4.1108.15";
        public const string MedicationActive_AntibioticMedicationsforPharyngitis = "2.16.840.1.113883.3.464.1003.196.12.1001";
        public const string MedicationOrder_AntibioticMedicationsforPharyngitis = "2.16.840.1.113883.3.464.1003.196.12.1001";

        #endregion

        #region Attribute CMS IDs

        private const string DischargeStatus_DischargedHealthCareFacilityHospiceCare = "428371000124100";
        private const string DischargeStatus_DischargedHomeHospiceCare = "428361000124107";

        #endregion

        #region Result IDs

        /// <summary>
        /// The stratum names are registered in the constructor and also prefix the stratum
        /// encounter keys, with no separator; e.g. Stratum1 plus OutpatientVisits gives "Stratum
        /// 1OutpatientVisits".
        /// </summary>
        public const string Stratum1 = "Stratum 1";
        public const string Stratum2 = "Stratum 2";
        public const string Stratum3 = "Stratum 3";
        /// <summary>
        /// Key of the encounter list that DenominatorExclusion prunes and Numerator counts.
        /// </summary>
        public const string OutpatientVisits = "OutpatientVisits";

        #endregion

        /// <summary>
        /// Registers the three strata in order under the population name "Population1".
        /// </summary>
        public CMS154v11Numerator1Evaluator()
        {
            Name = "Population1";
            AddStratum(Stratum1);
            AddStratum(Stratum2);
            AddStratum(Stratum3);
        }

        /// <summary>
        /// Builds the episode list with two filters, then sets the population count and any
        /// matching strata. Nothing is written for the population when no encounter qualifies, but
        /// stratum keys may still be written.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // An encounter must lie within the period and match either literal code or at least
            // one listed value set; the chain of ORs stops at the first hit.
            var outpatientEncounters = patient.EncountersPerformed
                .Where(enc => enc.During(period) &&
                       (enc.ActivityCode.Code == "99217" || enc.ActivityCode.Code == "99429" ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit) ||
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

            // Keep encounters where a URI starts during or overlaps before the encounter
            var outpatientEncounters2 = outpatientEncounters
                .Where(enc => patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_UpperRespiratoryInfection) && (d.StartsDuring(enc) || d.OverlapsBefore(enc))))
                .ToList();

            // Birth is compared with the period's low bound using a 3-month offset and the
            // inclusive flag set. Stratum 1 repeats this exact call as its first half, so within
            // stratum 1 only the 17-year check adds a condition.
            var initialPopulation = patient.Birth.StartsBeforeStart(period, TemporalUnit.Month, TemporalBound.Low, 3, true);

            // Both conditions are needed: a patient of qualifying age with no matching encounter
            // gets no OutpatientVisits entry at all.
            if (initialPopulation && outpatientEncounters2.Any())
            {
                result.Encounters.Add(OutpatientVisits, outpatientEncounters2);
                // The population is the number of encounters, not 1 per patient; e.g. three
                // qualifying encounters give a population of 3.
                result.SetPatientPopulation((uint)outpatientEncounters2.Count);
            }

            // Calculate Stratum 1
            var stratum1 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Month, TemporalBound.Low, 3, true) &&
                           patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 17, true);

            // Unlike the population block, the strata do not require any encounters. When
            // outpatientEncounters2 is empty, the stratum is still set and an empty list is stored
            // under its key.
            if (initialPopulation && stratum1)
            {
                result.Encounters.Add($"{Stratum1}{OutpatientVisits}", outpatientEncounters2);
                result.SetStratum(Stratum1);
            }

            // Calculate Stratum 2
            var stratum2 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true) &&
                           patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 65, false);

            // Stratum 2 uses an 18-year inclusive low bound and a 65-year high bound with the
            // inclusive flag false. Stratum 3 tests 65 years with the flag true, so the two
            // 65-year tests differ only in that flag.
            if (initialPopulation && stratum2)
            {
                result.Encounters.Add($"{Stratum2}{OutpatientVisits}", outpatientEncounters2);
                result.SetStratum(Stratum2);
            }

            // Calculate Stratum 3
            var stratum3 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 65, true);

            // Stratum 3 has only a lower age bound and no upper one.
            if (initialPopulation && stratum3)
            {
                result.Encounters.Add($"{Stratum3}{OutpatientVisits}", outpatientEncounters2);
                result.SetStratum(Stratum3);
            }
        }

        /// <summary>
        /// Keeps no separate list of excluded encounters. Each encounter that matches any of four
        /// tests is removed from OutpatientVisits, and the number removed becomes the exclusion
        /// count.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The tests are: an active antibiotic overlapping the 30 days up to the encounter's
            // start; a competing-condition diagnosis starting concurrently with the encounter or
            // passing a 3-day high-bound start test; a comorbid diagnosis starting in the year up
            // to the encounter's start; or hospice in the period. E.g. an encounter starting on
            // day 40 gives an antibiotic window of days 10 to 40. The hospice test ignores the
            // encounter, so when it holds, every encounter is excluded.
            var darEncounters = result.Encounters[OutpatientVisits]
                .Where(enc => patient.MedicationsActive.Any(pa =>
                                    pa.ActivityCode.ValueSets.Contains(MedicationActive_AntibioticMedicationsforPharyngitis) &&
                                    pa.Overlaps(new EventRef()
                                    {
                                        EffectiveTime = new DateRangeRef()
                                        {
                                            Low = enc.EffectiveTime.Low.AddDays(-30),
                                            High = enc.EffectiveTime.Low
                                        }
                                    })) ||
                              patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_CompetingConditionsforRespiratoryConditions) &&
                                                         (d.StartsConcurrent(enc) || d.StartsAfterStart(enc, TemporalUnit.Day, TemporalBound.High, 3, true))) ||
                              patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_ComorbidConditionsforRespiratoryConditions) &&
                                                         d.StartsDuring(new EventRef()
                                                         {
                                                             EffectiveTime = new DateRangeRef()
                                                             {
                                                                 Low = enc.EffectiveTime.Low.AddYears(-1),
                                                                 High = enc.EffectiveTime.Low
                                                             }
                                                         })) ||
                              patient.HasHospice(period))
                .ToList();

            // ToList made darEncounters a separate list, so the loop below can remove items from
            // the stored list without modifying the collection it enumerates, which List<T> would
            // reject.
            if (darEncounters.Count() > 0)
            {
                foreach (var darEncounter in darEncounters)
                {
                    // Remove drops only the first element equal to the encounter on each call.
                    result.Encounters[OutpatientVisits].Remove(darEncounter);
                }

                // The exclusion count is set only when at least one encounter was removed.
                result.SetDenominatorExclusion((uint)darEncounters.Count());
            }
        }

        /// <summary>
        /// Among encounters left after exclusion, counts those with no antibiotic order passing the
        /// 3-day high-bound start test, so the numerator counts encounters without such an order.
        /// E.g. with three remaining encounters and an order matching one of them, rx is 2. Nothing
        /// is set when rx is 0.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var rx = result.Encounters[OutpatientVisits]
                .Count(enc => !patient.MedicationsOrdered.Any(mo =>
                                mo.ActivityCode.ValueSets.Contains(MedicationOrder_AntibioticMedicationsforPharyngitis) &&
                                mo.StartsAfterStart(enc, TemporalUnit.Day, TemporalBound.High, 3, true)));

            if (rx > 0)
            {
                result.SetNumerator((uint)rx);
            }
        }
    }
}
