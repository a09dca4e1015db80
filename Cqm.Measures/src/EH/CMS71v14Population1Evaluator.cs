/*
 * Scores one patient's ischemic stroke encounters for this measure's populations through one
 * CMS71v14Query that every population method shares. PatientPopulation creates the query and seeds
 * its initial population with the stroke encounters. Denominator narrows that set to encounters
 * linked to atrial fibrillation/flutter or atrial ablation. DenominatorExclusion counts
 * discharge-status and comfort-measures cases and removes them, while DenominatorException and
 * Numerator only count. Query is assigned only in PatientPopulation, so that method must run first
 * for each patient. Each method writes a count to the result only when it is above zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Measures.Attributes;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Every population method receives the same PatientRoot, but encounter sets pass from one call
    /// to the next only through the shared Query field.
    /// </summary>
    [EvaluatorId("fb61b788-43c0-4d2b-81e2-448a0c07c020")]
    public class CMS71v14Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// These value set identifiers are matched through HasActivity, HasNegationReason and
        /// ContainsAny. Diagnosis_HistoryOfAtrialAblation and
        /// AssessmentPerformed_HistoryOfAtrialAblation hold the same identifier, so one list is
        /// checked against both diagnoses and performed assessments.
        /// </summary>
        private const string Diagnosis_AtrialFibrillationFlutter = "2.16.840.1.113883.3.117.1.7.1.202"; //Diagnosis: Atrial Fibrillation and Flutter
        private const string Diagnosis_IschemicStroke = "2.16.840.1.113883.3.117.1.7.1.247"; //Diagnosis: Ischemic Stroke
        private const string Diagnosis_HistoryOfAtrialAblation = "2.16.840.1.113762.1.4.1110.76"; //{FHIR}Condition: HistoryOfAtrialAblation
        private const string EncounterPerformed_NonElectiveInpatient = "2.16.840.1.113883.3.117.1.7.1.424"; //Encounter, Performed: Non-Elective Inpatient Encounter
        private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143"; //Encounter, Performed: Observation Services
        private const string Intervention_ComfortMeasures = "1.3.6.1.4.1.33895.1.3.0.45"; //Intervention: Comfort Measures
        private const string Notdone_MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473"; //CM71: Medical Reason for Not Giving Anticoagulant at Discharge
        private const string Notdone_PatientRefusal = "2.16.840.1.113883.3.117.1.7.1.93"; //CM71: Patient Refusal to Take Anti-Coagulant at Discharge (natural history of the disease data element)
        private const string MedicationDischarge_AnticoagulantTherapy = "2.16.840.1.113883.3.117.1.7.1.200"; //Medication, Order: Anticoagulant Therapy
        private const string ProcedurePerformed_AtrialAblation = "2.16.840.1.113883.3.117.1.7.1.203"; //Procedure, Performed: Atrial Ablation
        /// <summary>
        /// The five discharge-status identifiers below are read only by DenominatorExclusion, where
        /// a match on any one of them excludes the encounter.
        /// </summary>
        private const string Dischargestatus_DischargedtoHomeforHospiceCare = "2.16.840.1.113883.3.117.1.7.1.209"; //Discharge status: Discharged to Home for Hospice Care
        private const string Dischargestatus_DischargedtoHealthCareFacilityforHospiceCare = "2.16.840.1.113883.3.117.1.7.1.207"; //Discharge status: Discharged to Health Care Facility for Hospice Care
        private const string Dischargestatus_LeftAgainstMedicalAdvice = "2.16.840.1.113883.3.117.1.7.1.308"; //Discharge status: Left Against Medical Advice
        private const string Dischargestatus_PatientExpired = "2.16.840.1.113883.3.117.1.7.1.309"; //Discharge status: Patient Expired
        private const string Dischargestatus_DischargeToAcuteCareFacility = "2.16.840.1.113883.3.117.1.7.1.87"; //Discharge status: Discharge to Acute Care Facility
        private const string AssessmentPerformed_HistoryOfAtrialAblation = "2.16.840.1.113762.1.4.1110.76"; //Assessment Performed: HistoryOfAtrialAblation

        /// <summary>
        /// Null until PatientPopulation assigns it, and replaced for each patient there.
        /// </summary>
        private CMS71v14Query Query;

        public CMS71v14Population1Evaluator() : base()
        {
            Name = "Population1";
        }

        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Union drops duplicates by the element type's equality, so an encounter with both
            // ablation history and AF/flutter counts once. For example, with 3 stroke encounters,
            // one with ablation and two with AF including that one, the result is 2 and
            // SetDenominator(2) is called.
            var initialPopulationEncounters = Query.EncounterWithAHistoryOfAtrialAblation.Union(Query.EncounterWithPriorOrPresentDiagnosisOfAtrialFibrillationOrFlutter).ToList();
            if (initialPopulationEncounters.Count > 0)
            {
                result.SetDenominator(initialPopulationEncounters.Count);
                // If nothing qualifies, this line is skipped and the initial population stays the
                // full stroke set from PatientPopulation.
                Query.SetInitialPopulation(initialPopulationEncounters);
            }
        }

        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // An encounter counts once however many not-given anticoagulant records with a medical
            // or refusal reason start during it.
            var notDoneNoReasonEncounters = Query.InitialPopulation
                .Where(enc => Query.DocumentedReasonForNotGivingAnticoagulantAtDischarge.Any(noDischargeAnticoagulant => noDischargeAnticoagulant.StartsDuring(enc)))
                .ToList();
            if (notDoneNoReasonEncounters.Count > 0)
            {
                // These encounters are only counted here and stay in the initial population,
                // unlike exclusions.
                result.SetDenominatorException(notDoneNoReasonEncounters.Count);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Encounters with no DischargeCode skip the discharge-status test but can still be
            // excluded through comfort measures.
            var denomExclusionEncounters = Query.InitialPopulation
                .Where(enc => enc.DischargeCode != null && enc.DischargeCode.ValueSets
                    .ContainsAny(Dischargestatus_DischargeToAcuteCareFacility, Dischargestatus_LeftAgainstMedicalAdvice, Dischargestatus_PatientExpired, Dischargestatus_DischargedtoHomeforHospiceCare, Dischargestatus_DischargedtoHealthCareFacilityforHospiceCare))
                .Union(Query.EncounterWithComfortMeasuresDuringHospitalizationForPatientsWithDocumentedAtrialFibrillationOrFlutter)
                .ToList();
            if (denomExclusionEncounters.Count > 0)
            {
                // The count comes from the union, so an encounter excluded by both a discharge
                // status and comfort measures adds one, not two.
                result.SetDenominatorExclusion(denomExclusionEncounters.Count);
                Query.RemoveAll(denomExclusionEncounters);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Only records whose Negation is false count, and a record must start during the
            // encounter.
            var numeratorEncounters = Query.InitialPopulation
                .Where(enc => patient.MedicationsDischarge
                    .Any(md => !md.Negation && md.HasActivity(MedicationDischarge_AnticoagulantTherapy) && md.StartsDuring(enc)))
                .ToList();
            if (numeratorEncounters.Count > 0)
            {
                result.SetNumerator(numeratorEncounters.Count);
            }
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // A fresh query per patient, so nothing built for one patient carries over to the
            // next.
            Query = new CMS71v14Query(patient, period);
            var initPop = Query.IschemicStrokeEncounter;
            if (initPop.Count > 0)
            {
                result.SetPatientPopulation(initPop.Count);
                Query.SetInitialPopulation(initPop);
            }
        }

        /// <summary>
        /// Adds this measure's encounter and event filters to EncounterQuery, using the _patient,
        /// _period and _encounters members it inherits.
        /// </summary>
        class CMS71v14Query : EncounterQuery
        {
            public CMS71v14Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period)
            {
            }

            /// <summary>
            /// Cache for InterventionComfortMeasures, null until the first read.
            /// </summary>
            List<ResultActivityRef> _interventionComfortMeasures = null;

            /// <summary>
            /// Neither tied to an encounter nor checking the Negation flag: any anticoagulant
            /// discharge record with one of the two reasons is returned, and DenominatorException
            /// matches it to encounters with StartsDuring.
            /// </summary>
            public IEnumerable<MedicationRef> DocumentedReasonForNotGivingAnticoagulantAtDischarge
                => _patient.MedicationsDischarge
                    .Where(md => md.HasActivity(MedicationDischarge_AnticoagulantTherapy)
                        && md.HasNegationReason(Notdone_MedicalReason, Notdone_PatientRefusal));

            /// <summary>
            /// Built from all stroke encounters rather than the current initial population. An
            /// encounter qualifies on any one of three sources: the procedure and the diagnosis
            /// must start before the encounter starts, while the assessment may start as late as
            /// the encounter's end.
            /// </summary>
            public IEnumerable<EncounterRef> EncounterWithAHistoryOfAtrialAblation
                => IschemicStrokeEncounter
                    .Where(enc => _patient.ProceduresPerformed     
                            .Any(pp => !pp.Negation && pp.HasActivity(ProcedurePerformed_AtrialAblation) && pp.StartsBeforeStart(enc)) //Procedure, Performed: Atrial Ablation
                        || _patient.Diagnosis
                            .Any(d => d.HasActivity(Diagnosis_HistoryOfAtrialAblation) && d.StartsBeforeStart(enc)) //History of Atrial Ablation starts before the start of the Ischemic Stroke encounter
                        || _patient.AssessmentPerformed
                            .Any(ap =>  !ap.Negation && ap.HasActivity(AssessmentPerformed_HistoryOfAtrialAblation)
                                && (ap.ConcurrentWithEnd(enc) || ap.StartsBeforeEnd(enc)))); //Assessment, Performed: History of Atrial Ablation starts before the end of the Ischemic Stroke encounter

            /// <summary>
            /// InitialPopulation is read when the sequence is enumerated, so it reflects what
            /// Denominator last set. Comfort measures are compared with
            /// HospitalizationWithObservation for the encounter rather than the encounter alone.
            /// </summary>
            public IEnumerable<EncounterRef> EncounterWithComfortMeasuresDuringHospitalizationForPatientsWithDocumentedAtrialFibrillationOrFlutter
                => InitialPopulation
                    .Where(enc => InterventionComfortMeasures
                            .Any(icm => icm.StartsDuring(_patient.HospitalizationWithObservation(enc))));

            /// <summary>
            /// A patient-level AF/flutter diagnosis starting before or at the encounter's end
            /// qualifies, as does one listed on the encounter itself.
            /// </summary>
            public IEnumerable<EncounterRef> EncounterWithPriorOrPresentDiagnosisOfAtrialFibrillationOrFlutter
                =>  IschemicStrokeEncounter
                        .Where(enc =>  _patient.Diagnosis
                                .Any(d => d.HasActivity(Diagnosis_AtrialFibrillationFlutter) && (d.ConcurrentWithEnd(enc) || d.StartsBeforeEnd(enc)))
                            || enc.Diagnosis
                                .Any(d => d.HasActivity(Diagnosis_AtrialFibrillationFlutter)));

            /// <summary>
            /// Merges comfort-measures orders and performed interventions into one list, with Union
            /// dropping duplicates by equality.
            /// </summary>
            public List<ResultActivityRef> InterventionComfortMeasures
            {
                get
                {
                    // Built on the first access only, so the patient's lists are read once for the
                    // life of this query.
                    if (_interventionComfortMeasures == null)
                    {
                        var comfortMeasures = new List<ResultActivityRef>();
                        comfortMeasures.AddRange(
                            _patient.InterventionOrders.Where(io => io.HasActivity(Intervention_ComfortMeasures)).Union(
                                _patient.InterventionPerformed.Where(ip => ip.HasActivity(Intervention_ComfortMeasures))));
                        _interventionComfortMeasures = comfortMeasures;
                    }
                    return _interventionComfortMeasures;
                }
            }

            /// <summary>
            /// The list is obtained through the base GetOrBuild under the key
            /// nameof(IschemicStrokeEncounter), using _buildIschemicStrokeEncounter.
            /// </summary>
            public List<EncounterRef> IschemicStrokeEncounter => GetOrBuild(_buildIschemicStrokeEncounter, nameof(IschemicStrokeEncounter));

            /// <summary>
            /// Age is taken at the encounter start, but the period test uses its end. An encounter
            /// starting before the period and ending inside it qualifies, and a patient of 17 at
            /// admission does not, whatever their age at discharge.
            /// </summary>
            private IEnumerable<EncounterRef> NonElectiveEncounterWithAge
                => _encounters
                    .Where(enc => enc.HasActivity(EncounterPerformed_NonElectiveInpatient) && _patient.AgeAtStart(enc) >= 18 && enc.EndsDuring(_period));

            private List<EncounterRef> _buildIschemicStrokeEncounter()
            {
                var result = new List<EncounterRef>();
                result.AddRange(
                    NonElectiveEncounterWithAge
                        .Where(enc => enc.Diagnosis
                            .Any(d => d.HasActivity(Diagnosis_IschemicStroke) && d.Rank == 1)));
                return result;
            }
        }
    }
}
