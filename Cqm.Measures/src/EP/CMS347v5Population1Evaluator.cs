/*
 * Scores one patient against one population of a quality measure by testing coded clinical records
 * against value-set identifiers. Each override of LogicEvaluator reads a collection on
 * PatientRoot, such as encounters, diagnoses, procedures, medications, interventions, adverse
 * events or allergies. It keeps the records whose ActivityCode falls in the listed value sets and
 * that pass a timing test against the MeasurementPeriod, and it sets one flag on the shared
 * LogicResult to 1 when any record qualifies. No method here clears a flag, so a patient who fails
 * a test leaves that part of the result unchanged.
 */
using Cqm.Measures.Utils;
using System;
using System.Linq;
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Stores only the constant identifiers below and the Name set in the constructor; each
    /// evaluation works entirely from the arguments passed in.
    /// </summary>
    public class CMS347v5Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Identifiers tested with ActivityCode.ValueSets.Contains. Several pairs hold the same
        /// string: the two statin allergen constants, and each Order and Active statin constant of
        /// the same intensity. A code in such a set therefore matches in both collections.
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
        /// Unlike the other constants, check_108 compares this one for equality with
        /// ActivityCode.Code rather than looking it up in ValueSets, so only that exact code string
        /// qualifies.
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

        public CMS347v5Population1Evaluator()
        {
            // Name is inherited from LogicEvaluator, and the constructor sets nothing else.
            this.Name = "Population1";
        }

        /// <summary>
        /// The patient needs a qualifying visit in the period plus at least one qualifying
        /// diagnosis or procedure. The subject and calculation arguments are not read.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // An encounter counts if its code is in any of the eight visit value sets and
            // enc.During(period) holds. The code tests come first, so During is called only for
            // encounters that match a set.
            bool check_30 = patient.EncountersPerformed.Any((enc) => ((((enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)) || (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientEncountersforPreventiveCare))) || ((enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesOther)) || (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesIndividualCounseling) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)))) && enc.During(period)));
            // A diagnosis counts if it falls in any of five value sets and passes StartsBeforeEnd
            // with a zero offset in minutes, the Low bound and false as the last argument. Here
            // the timing test runs before the code tests.
            bool check_32 = patient.Diagnosis.Any((d) => d.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false) && ((d.ActivityCode.ValueSets.Contains(Diagnosis_MyocardialInfarction) || d.ActivityCode.ValueSets.Contains(Diagnosis_CerebrovascularDiseaseStrokeTIA) || d.ActivityCode.ValueSets.Contains(Diagnosis_AtherosclerosisPeripheralArterialDisease) || d.ActivityCode.ValueSets.Contains(Diagnosis_IschemicHeartDiseaseCoronaryOcclusionRuptureThrombosis)) || d.ActivityCode.ValueSets.Contains(Diagnosis_StableandUnstableAngina)));
            // Procedures follow the same timing test as check_32, applied across four procedure
            // value sets.
            bool check_38 = patient.ProceduresPerformed.Any((d) => d.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false) && ((d.ActivityCode.ValueSets.Contains(ProcedurePerformed_PCI) || d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGSurgeries)) || d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGPCIProcedure) || d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CarotidIntervention)));

            // All three checks are computed before this test, so every collection is scanned even
            // when check_30 is already false. Example: an office visit in the period and only a
            // PCI procedure give check_30 true, check_32 false and check_38 true, so the flag is
            // set.
            if (check_30 && (check_32 || check_38))
            {
                result.SetPatientPopulation(1);
            }
        }

        /// <summary>
        /// The subject argument is unused. An empty Diagnosis list makes Any return false, so the
        /// flag stays unset.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // A single diagnosis from the pregnancy, rhabdomyolysis or breastfeeding sets that
            // overlaps the period is enough.
            if (patient.Diagnosis.Any((d) => d.Overlaps(period) && ((d.ActivityCode.ValueSets.Contains(Diagnosis_PregnancyorOtherRelatedDiagnoses) || d.ActivityCode.ValueSets.Contains(Diagnosis_Rhabdomyolysis)) || d.ActivityCode.ValueSets.Contains(Diagnosis_Breastfeeding))))
            {
                result.SetDenominatorExclusion(1);
            }
        }

        /// <summary>
        /// The numerator is met by a statin order that starts in the period or an active statin
        /// record that overlaps it, at any of the three intensities.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            bool check_94 = patient.MedicationsOrdered.Any((med) => med.StartsDuring(period) && ((med.ActivityCode.ValueSets.Contains(MedicationOrder_LowIntensityStatinTherapy) || med.ActivityCode.ValueSets.Contains(MedicationOrder_ModerateIntensityStatinTherapy)) || med.ActivityCode.ValueSets.Contains(MedicationOrder_HighIntensityStatinTherapy)));
            bool check_99 = patient.MedicationsActive.Any((med) => med.Overlaps(period) && ((med.ActivityCode.ValueSets.Contains(MedicationActive_LowIntensityStatinTherapy) || med.ActivityCode.ValueSets.Contains(MedicationActive_ModerateIntensityStatinTherapy)) || med.ActivityCode.ValueSets.Contains(MedicationActive_HighIntensityStatinTherapy)));

            // Either source alone is enough. A patient matching both still gets one
            // SetNumerator(1) call.
            if (check_94 || check_99)
            {
                result.SetNumerator(1);
            }
        }

        /// <summary>
        /// Seven independent checks are computed, and any one of them sets the exception flag.
        /// </summary>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Palliative or hospice orders count when they start concurrent with the period or
            // pass StartsBeforeEnd with true as the last argument, where the population diagnosis
            // and procedure checks pass false.
            bool check_100 = patient.InterventionOrders.Any((io) => (io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare) || io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory)) && (io.StartsConcurrent(period) || io.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, true)));
            // Performed interventions are tested against the same two InterventionOrder value sets
            // as check_100, with the same timing.
            bool check_104 = patient.InterventionPerformed.Any((io) => (io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare) || io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory)) && (io.StartsConcurrent(period) || io.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, true)));
            // Only an encounter whose code equals the palliative constant exactly counts, with the
            // same timing as the two intervention checks.
            bool check_108 = patient.EncountersPerformed.Any((io) => (io.ActivityCode.Code == EncounterPerformed_EncounterForPalliativeCare) && (io.StartsConcurrent(period) || io.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, true)));
            // End-stage renal disease and statin-associated muscle symptoms are grouped here, and
            // the liver-related sets are grouped in check_115. Both use Overlaps, and the grouping
            // does not change the combined result.
            bool check_111 = patient.Diagnosis.Any((d) => d.Overlaps(period) && ((d.ActivityCode.ValueSets.Contains(Diagnosis_EndStageRenalDisease) || d.ActivityCode.ValueSets.Contains(Diagnosis_StatinAssociatedMuscleSymptoms))));
            bool check_115 = patient.Diagnosis.Any((d) => d.Overlaps(period) && ((d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisA) || d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisB)) || d.ActivityCode.ValueSets.Contains(Diagnosis_LiverDisease)));
            // Adverse events are filtered with During, while allergies on the next line use
            // Overlaps, and both test the same value-set string.
            bool check_119 = patient.AdverseEvent.Any((med) => med.During(period) && med.ActivityCode.ValueSets.Contains(AdverseEvent_StatinAllergen));
            bool check_123 = patient.AllergyIntolerance.Any((med) => med.Overlaps(period) && med.ActivityCode.ValueSets.Contains(AllergyIntolerance_StatinAllergen));

            // Example: if the only match is an allergy record overlapping the period, check_123 is
            // true and the rest are false, and the exception is still set.
            if (check_100 || check_104 || check_108 || check_111 || check_115 || check_119 || check_123)
            {
                result.SetDenominatorException(1);
            }
        }
    }
}
