/*
 * Decides, for one patient and one measurement period, which CMS347v6 population flags to set. It
 * overrides four LogicEvaluator hooks: patient population, denominator exclusion, numerator and
 * denominator exception. Each hook scans lists on PatientRoot for entries whose activity code
 * belongs to one of the value-set identifiers below, and which pass a timing test against the
 * period. A hook that finds a match writes 1 to its slot in the shared LogicResult. No hook here
 * clears a flag or reads another hook's result.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Value-set identifiers live in private constants, so each hook repeats its own set of
    /// ValueSets.Contains checks.
    /// </summary>
    public class CMS347v6Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Some pairs share one identifier string, such as the adverse-event and allergy allergen
        /// pair, and each MedicationActive/MedicationOrder intensity pair. So the same codes are
        /// accepted whether they appear as an order or as an active medication.
        /// </summary>
        private const string AdverseEvent_StatinAllergen = "2.16.840.1.113762.1.4.1110.42";
        private const string AllergyIntolerance_StatinAllergen = "2.16.840.1.113762.1.4.1110.42";
        private const string Diagnosis_AtherosclerosisPeripheralArterialDisease = "2.16.840.1.113762.1.4.1047.21";
        private const string Diagnosis_Breastfeeding = "2.16.840.1.113762.1.4.1047.73";
        private const string Diagnosis_CerebrovascularDiseaseStrokeTIA = "2.16.840.1.113762.1.4.1047.44";
        private const string Diagnosis_Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";
        private const string Diagnosis_EndStageRenalDisease = "2.16.840.1.113883.3.526.3.353";
        private const string Diagnosis_HepatitisA = "2.16.840.1.113883.3.464.1003.110.12.1024";
        private const string Diagnosis_HepatitisB = "2.16.840.1.113883.3.67.1.101.1.269";
        private const string Diagnosis_Hypercholesterolemia = "2.16.840.1.113762.1.4.1047.100";
        private const string Diagnosis_IschemicHeartDiseaseCoronaryOcclusionRuptureThrombosis = "2.16.840.1.113762.1.4.1047.46";
        private const string Diagnosis_LiverDisease = "2.16.840.1.113762.1.4.1047.42";
        private const string Diagnosis_MyocardialInfarction = "2.16.840.1.113883.3.526.3.403";
        private const string Diagnosis_PregnancyorOtherRelatedDiagnoses = "2.16.840.1.113883.3.600.1.1623";
        private const string Diagnosis_Rhabdomyolysis = "2.16.840.1.113762.1.4.1047.102";
        private const string Diagnosis_StableandUnstableAngina = "2.16.840.1.113762.1.4.1047.47";
        private const string Diagnosis_StatinAssociatedMuscleSymptoms = "2.16.840.1.113762.1.4.1108.85";
        private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
        private const string EncounterPerformed_OutpatientEncountersforPreventiveCare = "2.16.840.1.113883.3.526.3.1576";
        private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
        private const string EncounterPerformed_PreventiveCareServicesOther = "2.16.840.1.113883.3.464.1003.101.12.1030";
        private const string EncounterPerformed_PreventiveCareServicesIndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
        private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        /// <summary>
        /// Unlike the others, this value is compared against ActivityCode.Code itself, not against
        /// the ValueSets collection.
        /// </summary>
        private const string EncounterPerformed_EncounterForPalliativeCare = "Z51.5";
        private const string InterventionOrder_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";
        private const string InterventionOrder_PalliativeOrHospiceCare = "2.16.840.1.113883.3.600.1.1579";
        private const string LaboratoryTestPerformed_LDLCholesterol = "2.16.840.1.113883.3.526.3.1573";
        private const string MedicationActive_HighIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1572";
        private const string MedicationActive_LowIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1574";
        private const string MedicationActive_ModerateIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1575";
        private const string MedicationOrder_HighIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1572";
        private const string MedicationOrder_LowIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1574";
        private const string MedicationOrder_ModerateIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1575";
        private const string ProcedurePerformed_CABGSurgeries = "2.16.840.1.113883.3.666.5.694";
        private const string ProcedurePerformed_CABGPCIProcedure = "2.16.840.1.113762.1.4.1138.566";
        private const string ProcedurePerformed_CarotidIntervention = "2.16.840.1.113883.3.117.1.7.1.204";
        private const string ProcedurePerformed_PCI = "2.16.840.1.113762.1.4.1045.67";
        private const string MedicalReason = "2.16.840.1.113883.3.526.3.1007";

        /// <summary>
        /// Name is set to "Population1" so results from this evaluator can be told apart.
        /// </summary>
        public CMS347v6Population1Evaluator() { Name = "Population1"; }

        /// <summary>
        /// A patient enters the population only when both tests hold. First, a qualifying encounter
        /// must fall During the period. Second, a qualifying diagnosis or procedure must start
        /// before the period ends. For example, an office visit inside the period plus a diagnosis
        /// recorded years earlier qualifies. The same diagnosis with no qualifying visit does not.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The encounter may match any one of eight encounter value sets. An empty
            // EncountersPerformed list makes Any return false, so the patient is left out.
            var HasOutpatientExternation = patient.EncountersPerformed.Any(enc => (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientEncountersforPreventiveCare) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesOther) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesIndividualCounseling) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)) && (enc.During(period)));
            // StartsBeforeEnd sets no lower bound here, so a diagnosis that started long before
            // the period still counts.
            var HasDiagnosisInPeriod = patient.Diagnosis.Any(d => d.StartsBeforeEnd(period) && (d.ActivityCode.ValueSets.Contains(Diagnosis_MyocardialInfarction) || d.ActivityCode.ValueSets.Contains(Diagnosis_CerebrovascularDiseaseStrokeTIA) || d.ActivityCode.ValueSets.Contains(Diagnosis_AtherosclerosisPeripheralArterialDisease) || d.ActivityCode.ValueSets.Contains(Diagnosis_IschemicHeartDiseaseCoronaryOcclusionRuptureThrombosis) || d.ActivityCode.ValueSets.Contains(Diagnosis_StableandUnstableAngina)));
            var HasProcedureInPeriod = patient.ProceduresPerformed.Any(d => d.StartsBeforeEnd(period) && (d.ActivityCode.ValueSets.Contains(ProcedurePerformed_PCI) || d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGSurgeries) || d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGPCIProcedure) || d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CarotidIntervention)));
            // With both false-or-true branches combined, a procedure alone, without the encounter,
            // never sets the flag.
            if (HasOutpatientExternation && (HasDiagnosisInPeriod || HasProcedureInPeriod) )
            {
                result.SetPatientPopulation(1);
            }
        }

        /// <summary>
        /// A diagnosis that overlaps the period and is in either the Rhabdomyolysis or the
        /// Breastfeeding value set sets the exclusion, despite the variable's name.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var HasRhabdoDiagnosis = patient.Diagnosis.Any(d => d.Overlaps(period) && (d.ActivityCode.ValueSets.Contains(Diagnosis_Rhabdomyolysis) || d.ActivityCode.ValueSets.Contains(Diagnosis_Breastfeeding)));
            if (HasRhabdoDiagnosis)
            {
                result.SetDenominatorExclusion(1);
            }
        }

        /// <summary>
        /// The numerator is met by either of two paths: a statin order that starts during the
        /// period, or an active statin medication that overlaps it. Either path is enough.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Negated orders are skipped here. They are tested instead at the medical-reason check
            // in DenominatorException, so an order recorded as not given cannot also satisfy the
            // numerator.
            var hasInpatientMedication = patient.MedicationsOrdered.Any(med => !med.Negation && med.StartsDuring(period) &&
                (med.ActivityCode.ValueSets.Contains(MedicationOrder_LowIntensityStatinTherapy) ||
                    med.ActivityCode.ValueSets.Contains(MedicationOrder_ModerateIntensityStatinTherapy) ||
                    med.ActivityCode.ValueSets.Contains(MedicationOrder_HighIntensityStatinTherapy)));
            // Overlaps accepts an active medication that started before the period, as long as it
            // is still active inside it.
            var hasOutpatientMedication = patient.MedicationsActive.Any(med => med.Overlaps(period) && (med.ActivityCode.ValueSets.Contains(MedicationActive_LowIntensityStatinTherapy) || med.ActivityCode.ValueSets.Contains(MedicationActive_ModerateIntensityStatinTherapy) || med.ActivityCode.ValueSets.Contains(MedicationActive_HighIntensityStatinTherapy)));

            if (hasInpatientMedication || hasOutpatientMedication)
            {
                result.SetNumerator(1);
            }
        }

        /// <summary>
        /// Sets the exception when at least one of ten conditions holds. Each condition is checked
        /// on its own. Each is an Any over a patient list, so an empty list simply contributes
        /// false.
        /// </summary>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Exception 1 - Palliative care
            var hasMedicationOrderWithPalliativeReason =
                patient.InterventionOrders.Any(io =>
                    (io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare) ||
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory)) &&
                    (io.StartsConcurrent(period) || io.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, true)));

            // Uses the same two intervention value sets and the same timing test as the order
            // check above, applied to performed interventions.
            var hasPerformedMedicationWithPalliativeReason =
                patient.InterventionPerformed.Any(io =>
                    (io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare) ||
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory)) &&
                    (io.StartsConcurrent(period) || io.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, true)));

            // The encounter code is compared with ==, which is an ordinal string match. A code
            // stored in a different form, such as a different case or without the dot, will not
            // match.
            var hasPerformedEncounterWithPalliativeReason =
                patient.EncountersPerformed.Any(io =>
                    io.ActivityCode.Code == EncounterPerformed_EncounterForPalliativeCare &&
                    (io.StartsConcurrent(period) || io.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, true)));

            // Despite its name, this flag also covers a diagnosis in the statin-associated muscle
            // symptoms value set, using the same Overlaps test.
            var hasEndStageRenalDiseaseDiagnosis = patient.Diagnosis.Any(d => d.Overlaps(period) && (d.ActivityCode.ValueSets.Contains(Diagnosis_EndStageRenalDisease) || d.ActivityCode.ValueSets.Contains(Diagnosis_StatinAssociatedMuscleSymptoms)));
            // Any of three liver-related value sets, overlapping the period, is enough.
            var hasLiverDisease = patient.Diagnosis.Any(d => d.Overlaps(period) && (d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisA) || d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisB) || d.ActivityCode.ValueSets.Contains(Diagnosis_LiverDisease)));
            // Adverse events must fall During the period, a stricter test than the Overlaps used
            // for allergies on the next line.
            var hasAdverseEvent = patient.AdverseEvent.Any(med => med.During(period) && med.ActivityCode.ValueSets.Contains(AdverseEvent_StatinAllergen));
            var hasAllergyReaction = patient.AllergyIntolerance.Any(med => med.Overlaps(period) && med.ActivityCode.ValueSets.Contains(AllergyIntolerance_StatinAllergen));
            // The null check on NegationReason must come before ReasonCode is read. The &&
            // short-circuits, so a negated order with no reason is skipped rather than
            // dereferenced. The order must be negated, carry the medical-reason value set, start
            // during the period and be in one of the three intensity value sets.
            var hasMedicationNotOrderedBecauseOfMedicalReason =
                patient.MedicationsOrdered.Any(med => 
                    med.Negation && med.NegationReason != null && med.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason) &&
                    med.StartsDuring(period) &&
                    (med.ActivityCode.ValueSets.Contains(MedicationOrder_LowIntensityStatinTherapy) ||
                        med.ActivityCode.ValueSets.Contains(MedicationOrder_ModerateIntensityStatinTherapy) ||
                        med.ActivityCode.ValueSets.Contains(MedicationOrder_HighIntensityStatinTherapy)));

            // Every local above has already been computed before this test. So all the lists are
            // scanned even when patient.HasHospice alone would decide the result.
            if (patient.HasHospice(period) || patient.PalliativeCareInPeriod(period) ||
                hasMedicationOrderWithPalliativeReason || hasPerformedMedicationWithPalliativeReason ||
                hasPerformedEncounterWithPalliativeReason || hasEndStageRenalDiseaseDiagnosis ||
                hasLiverDisease || hasAdverseEvent || hasAllergyReaction || hasMedicationNotOrderedBecauseOfMedicalReason)
            {
                // As in the other hooks, the flag is only ever raised to 1 and never reset here.
                result.SetDenominatorException(1);
            }
        }
    }
}
