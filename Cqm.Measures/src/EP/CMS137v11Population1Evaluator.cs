/*
 * Decides, for one patient and measurement period, whether the patient is in the population, is
 * excluded from the denominator, meets the numerator, and which of three age strata apply. Each
 * record qualifies when its ActivityCode value sets match the identifier constants below, with
 * timing compared through TemporalOps. PatientPopulation and Numerator each rebuild the same list
 * of qualifying encounters and pick the earliest SUD diagnosis that starts during one of them. The
 * population then requires no evidence found by StartsBeforeStart with a 60-day window, and the
 * numerator requires evidence found by StartsAfterStart with a 14-day window. Results go to the
 * LogicResult passed in, and the methods here keep no fields of their own.
 */
using Cqm.Models.Core;
using Cqm.Measures.Utils;
using Cqm.Models.Qrda;
using System.Linq;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Fills in the LogicEvaluator hooks for Population1. The base class supplies Name, AddStratum
    /// and the overridable methods below.
    /// </summary>
    public class CMS137v11Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value-set identifiers. An item matches a group when its ActivityCode.ValueSets contains
        /// that exact string, so one record can match several groups.
        /// </summary>
        protected const string Diagnosis_SUD = "2.16.840.1.113883.3.464.1003.106.12.1001";
        protected const string EncounterPerformed_DetoxificationVisit = "2.16.840.1.113883.3.464.1003.101.12.1059";
        protected const string EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge = "2.16.840.1.113883.3.464.1003.101.12.1006";
        protected const string EncounterPerformed_DischargeServicesHospitalInpatient = "2.16.840.1.113883.3.464.1003.101.12.1007";
        protected const string EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit = "2.16.840.1.113883.3.464.1003.101.12.1010";
        protected const string EncounterPerformed_HospitalInpatientVisitInitial = "2.16.840.1.113883.3.464.1003.101.12.1004";
        protected const string EncounterPerformed_HospitalObservationCareInitial = "2.16.840.1.113883.3.464.1003.101.12.1002";
        protected const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        protected const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
        protected const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        protected const string InterventionPerformed_SUDTreatment = "2.16.840.1.113883.3.464.1003.106.12.1005";
        protected const string InterventionPerformed_PsychVisitPsychotherapy = "2.16.840.1.113883.3.526.3.1496";
        protected const string MedicationOrder_SUDLongActingMedication = "2.16.840.1.113883.3.464.1003.1149";
        protected const string MedicationOrder_SUDShortActingMedication = "2.16.840.1.113883.3.464.1003.1150";
        protected const string ProcedurePerformed_SUDLongActingMedicationAdministration = "2.16.840.1.113883.3.464.1003.1156";
        protected const string ProcedurePerformed_SUDShortActingMedicationAdministration = "2.16.840.1.113883.3.464.1003.1157";
        
        /// <summary>
        /// Public stratum labels, registered in the constructor and passed to SetStratum by
        /// PatientPopulation, so renaming one changes both places.
        /// </summary>
        public const string Stratum1 = "Stratum 1";
        public const string Stratum2 = "Stratum 2";
        public const string Stratum3 = "Stratum 3";

        /// <summary>
        /// Sets the evaluator name and registers the three strata once, before any patient is
        /// evaluated.
        /// </summary>
        public CMS137v11Population1Evaluator() {
            Name = "Population1";
            
            AddStratum(Stratum1);
            AddStratum(Stratum2);
            AddStratum(Stratum3);
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // This age gate passes 13 years against the period's Low bound with the inclusive flag
            // set. It is the same call that opens ageStart1317, and it gates population membership
            // and every stratum.
            var ageStart1864 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 13, true);
            // Qualifying encounters fall within the period and belong to any of nine encounter
            // value sets. ToList builds the list once because the diagnosis filter calls Any on it
            // for every diagnosis. Numerator rebuilds an identical list, so the two must be edited
            // together.
            var validEncounter = patient.EncountersPerformed.Where(enc => TemporalOps.During(enc, period) &&
                                                                          (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                                                                           enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit) ||
                                                                           enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DetoxificationVisit) ||
                                                                           enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalInpatientVisitInitial) ||
                                                                           enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial) ||
                                                                           enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge) ||
                                                                           enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient) ||
                                                                           enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                                                                           enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))).ToList();
            // Takes the earliest SUD diagnosis by EffectiveTime.Low that starts during some
            // qualifying encounter and passes the 47-day StartsBeforeEnd check against the period.
            // For example, qualifying diagnoses starting on day 40 and day 20 yield the day-20
            // one. The result is null when none qualify, which keeps the patient out of the
            // population.
            var firstDiagnosis = patient.Diagnosis.Where(d => d.ActivityCode.ValueSets.Contains(Diagnosis_SUD) && validEncounter.Any(ve => TemporalOps.StartsDuring(d, ve) && TemporalOps.StartsBeforeEnd(d, period, TemporalUnit.Day, TemporalBound.Low, 47, true))).OrderBy(x => x.EffectiveTime.Low).FirstOrDefault();
            var initialEvidenceAfterDiagnosis = false;
            // Evidence is only sought when a diagnosis exists, because every window below is
            // anchored on firstDiagnosis.
            if (firstDiagnosis != null)
            {
                // Checks four sources joined by ||, stopping at the first match: interventions,
                // medication administrations, encounters and medication orders. Each is tested
                // with StartsBeforeStart against the diagnosis, using a 60-day window on the High
                // bound.
                initialEvidenceAfterDiagnosis = patient.InterventionPerformed.Any(d => (d.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy) || d.ActivityCode.ValueSets.Contains(InterventionPerformed_SUDTreatment)) &&
                                                                                        TemporalOps.StartsBeforeStart(d, firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60, true)) ||
                                                    patient.ProceduresPerformed.Any(d => (d.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDLongActingMedicationAdministration) || d.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDShortActingMedicationAdministration)) &&
                                                                                          TemporalOps.StartsBeforeStart(d, firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60, true)) ||
                                                    patient.EncountersPerformed.Any(enc => {
                                                        // Encounters are filtered by timing first and then
                                                        // by type. Unlike the qualifying list, these types
                                                        // leave out emergency department and detoxification
                                                        // visits, and the encounter counts only if one of
                                                        // its own attached diagnoses is in the SUD value
                                                        // set.
                                                        if(TemporalOps.StartsBeforeStart(enc, firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60, true))
                                                        {
                                                            if(enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                                                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalInpatientVisitInitial) ||
                                                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial) ||
                                                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge) ||
                                                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient) ||
                                                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                                                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))
                                                                return enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_SUD));
                                                        }
                                                        // Encounters that fail the window or the type test
                                                        // never count as evidence.
                                                        return false;
                                                    }) ||
                                                    patient.MedicationsOrdered.Any(d => (d.ActivityCode.ValueSets.Contains(MedicationOrder_SUDLongActingMedication) || d.ActivityCode.ValueSets.Contains(MedicationOrder_SUDShortActingMedication)) &&
                                                                                         TemporalOps.StartsBeforeStart(d, firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60, true));
            }
            // Population membership needs the age gate, a first diagnosis and no prior evidence.
            // If any of these fails, nothing is set.
            if (ageStart1864 && firstDiagnosis != null && !initialEvidenceAfterDiagnosis)
            {
                result.SetPatientPopulation(1u);
            }
            // Combines the 13-year inclusive check on the Low bound with a 17-year exclusive check
            // on the High bound.
            var ageStart1317 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 13, true) && TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 17, false);
            // Each stratum repeats the full population condition, so a stratum is only set for a
            // patient who was also placed in the population above.
            if (ageStart1864 && firstDiagnosis != null && !initialEvidenceAfterDiagnosis && ageStart1317)
            {
                result.SetStratum(Stratum1);
            }
            // Uses 18 years inclusive on the Low bound and 64 years exclusive on the High bound,
            // the same pattern as Stratum 1.
            var ageStart1864TwoStrata = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 18, true)&& TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 64, false);
            if (ageStart1864 && firstDiagnosis != null && !initialEvidenceAfterDiagnosis && ageStart1864TwoStrata)
            {
                result.SetStratum(Stratum2);
            }
            // Stratum 3 has only a lower age check of 65 years, inclusive, with no upper bound.
            var ageStart65 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 65, true);
            if (ageStart1864 && firstDiagnosis != null && !initialEvidenceAfterDiagnosis && ageStart65)
            {
                result.SetStratum(Stratum3);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Any hospice that HasHospice finds for the period excludes the patient. No other
            // population result is consulted here.
            if (patient.HasHospice(period))
            {
                result.SetDenominatorExclusion(1u);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Same qualifying-encounter filter as PatientPopulation. Keep both in step so the
            // numerator anchors on the same diagnosis.
            var validEncounter = patient.EncountersPerformed.Where(enc => TemporalOps.During(enc, period) &&
                                                                          (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                                                                           enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit) ||
                                                                           enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DetoxificationVisit) ||
                                                                           enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalInpatientVisitInitial) ||
                                                                           enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial) ||
                                                                           enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge) ||
                                                                           enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient) ||
                                                                           enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                                                                           enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))).ToList();
            // First, unlike FirstOrDefault in PatientPopulation, throws InvalidOperationException
            // when no diagnosis qualifies. Numerator must therefore only run for patients who have
            // a qualifying diagnosis.
            var firstDiagnosis = patient.Diagnosis.Where(d => d.ActivityCode.ValueSets.Contains(Diagnosis_SUD) && validEncounter.Any(ve => TemporalOps.StartsDuring(d, ve) && TemporalOps.StartsBeforeEnd(d, period, TemporalUnit.Day, TemporalBound.Low, 47, true))).OrderBy(x => x.EffectiveTime.Low).First();
            // Treatment counts when any of four sources passes StartsAfterStart against the
            // diagnosis with a 14-day window on the High bound. The || chain stops at the first
            // source that matches.
            var treatmentAfterDiagnosis = patient.InterventionPerformed.Any(enc => (enc.ActivityCode.ValueSets.Contains(InterventionPerformed_SUDTreatment) || enc.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy)) &&
                                                                                    TemporalOps.StartsAfterStart(enc, firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 14, true)) ||
                                                patient.EncountersPerformed.Any(enc => {
                                                        // Only encounters whose own diagnoses include the
                                                        // SUD value set are considered, and of those only
                                                        // telephone visits and online assessments. Office,
                                                        // inpatient and other encounter types cannot satisfy
                                                        // the numerator.
                                                        if (enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_SUD)))
                                                        {
                                                            if(enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits) ||
                                                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments))
                                                                return TemporalOps.StartsAfterStart(enc, firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 14, true);
                                                        }
                                                        // Encounters without an SUD diagnosis, or of any
                                                        // other type, return false without a timing check.
                                                        return false;
                                                    }) ||
                                                patient.MedicationsOrdered.Any(enc => (enc.ActivityCode.ValueSets.Contains(MedicationOrder_SUDLongActingMedication) || enc.ActivityCode.ValueSets.Contains(MedicationOrder_SUDShortActingMedication)) &&
                                                                                      TemporalOps.StartsAfterStart(enc, firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 14, true)) ||
                                                patient.ProceduresPerformed.Any(enc => (enc.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDLongActingMedicationAdministration) || enc.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDShortActingMedicationAdministration)) &&
                                                                                       TemporalOps.StartsAfterStart(enc, firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 14, true));

            // With no treatment found, SetNumerator is not called at all.
            if (treatmentAfterDiagnosis)
            {
                result.SetNumerator(1u);
            }
        }
    }
}
