/*
 * Scores one patient against four population criteria for a measurement period. Each override
 * scans the patient's record collections, such as diagnoses, encounters, procedures, lab results,
 * medications, interventions and allergy records. It matches entries whose activity code belongs
 * to one of the value-set identifiers below and whose timing passes a TemporalOps test against the
 * period, then records a 1 on the LogicResult when its condition holds. The methods share only the
 * constant identifiers and never call one another. None of them reads the subject or calculation
 * arguments, and none clears a flag when its condition fails.
 */
using System;
using System.Globalization;
using System.Linq;


using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Each override is independent, so one population can be changed without touching the others,
    /// as long as the shared constants keep their values.
    /// </summary>
    public class CMS347v6Population2Evaluator : Cqm.Measures.LogicEvaluator
    {
        /// <summary>
        /// The Active and Order statin constants hold identical strings, and so do the two allergen
        /// constants, so the same value set is matched in different record collections. Changing
        /// one of a pair leaves the other untouched.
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
        /// Unlike every other constant, this one is a single code string; it is compared with
        /// ActivityCode.Code, not looked up in ValueSets.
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

        /// <summary>
        /// Used only by the denominator exception, where it is matched against a negation reason
        /// code rather than an activity code.
        /// </summary>
        private const string MedicalReason = "2.16.840.1.113883.3.526.3.1007";

        public CMS347v6Population2Evaluator()
        {
            // The constructor's only work is to set this label on the base evaluator.
            this.Name = "Population2";
        }
        
        /// <summary>
        /// Populations for the Measure
        /// </summary>
        public override void PatientPopulation(Cqm.Models.Core.MeasureSubject subject, Cqm.Models.Core.MeasureScoring calculation, Cqm.Models.Core.PatientRoot patient, Cqm.Models.Core.MeasurementPeriod period, Cqm.Models.Core.LogicResult result)
        {
            // This is the only condition on the birth record: birth is tested against the period's
            // low bound with a 20-year offset. It must hold for the patient to enter the
            // population at all.
            bool A = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 20, true);

            bool B = patient.LaboratoryTestPerformed.Any(ltp => ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_LDLCholesterol) && ltp.Result != null && !String.IsNullOrEmpty(ltp.Result.Value) && !ltp.Result.IsTypeST && Convert.ToDouble(ltp.Result.Value, CultureInfo.InvariantCulture) >= 190 && TemporalOps.StartsBeforeEnd(ltp, period, TemporalUnit.Minute, TemporalBound.Low, 0, false));

            // Only the start of the diagnosis is compared with the period end, so a diagnosis
            // recorded years before the period still counts.
            bool C = patient.Diagnosis.Any(d => TemporalOps.StartsBeforeEnd(d, period, TemporalUnit.Minute, TemporalBound.Low, 0, false) && d.ActivityCode.ValueSets.Contains(Diagnosis_Hypercholesterolemia));

            // D and E are disqualifiers: any matching diagnosis or procedure here keeps the
            // patient out, even when B or C holds.
            bool D = patient.Diagnosis.Any(d => TemporalOps.StartsBeforeEnd(d, period, TemporalUnit.Minute, TemporalBound.Low, 0, false) && (d.ActivityCode.ValueSets.Contains(Diagnosis_MyocardialInfarction) || d.ActivityCode.ValueSets.Contains(Diagnosis_CerebrovascularDiseaseStrokeTIA) || d.ActivityCode.ValueSets.Contains(Diagnosis_AtherosclerosisPeripheralArterialDisease) || d.ActivityCode.ValueSets.Contains(Diagnosis_IschemicHeartDiseaseCoronaryOcclusionRuptureThrombosis) || d.ActivityCode.ValueSets.Contains(Diagnosis_StableandUnstableAngina)));

            // The lambda is named d but iterates performed procedures; the same start-before-end
            // test as the diagnoses applies.
            bool E = patient.ProceduresPerformed.Any(d => TemporalOps.StartsBeforeEnd(d, period, TemporalUnit.Minute, TemporalBound.Low, 0, false) && (d.ActivityCode.ValueSets.Contains(ProcedurePerformed_PCI) || d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGSurgeries) || d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGPCIProcedure) || d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CarotidIntervention)));

            // F uses During, a stricter window than the start-only checks above. A qualifying
            // encounter is required in addition to the age and lab-or-diagnosis conditions.
            bool F = patient.EncountersPerformed.Any(enc => (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientEncountersforPreventiveCare) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesOther) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesIndividualCounseling) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)) && TemporalOps.During(enc, period));

            // Example: with A, F and C true, and D and E false, the flag is set. If D also turns
            // true, nothing is written, even though the inclusion terms all hold.
            if ((A && F && (B || C)) && !D && !E)
            {
                result.SetPatientPopulation(1);

            }
        }
                    
        /// <summary>
        /// Denominator Exclusion for the Measure
        /// </summary>
        public override void DenominatorExclusion(Cqm.Models.Core.MeasureSubject subject, Cqm.Models.Core.PatientRoot patient, Cqm.Models.Core.MeasurementPeriod period, Cqm.Models.Core.LogicResult result)
        {
            // Overlaps means any diagnosis of either kind that touches the period excludes the
            // patient; the diagnosis need not start inside it.
            if (patient.Diagnosis.Any(d => TemporalOps.Overlaps(d, period) && (d.ActivityCode.ValueSets.Contains(Diagnosis_Rhabdomyolysis) || d.ActivityCode.ValueSets.Contains(Diagnosis_Breastfeeding))))
            {
                result.SetDenominatorExclusion(1);

            }
        }
                    
        /// <summary>
        /// Numerator for the Measure
        /// </summary>
        public override void Numerator(Cqm.Models.Core.MeasureSubject subject, Cqm.Models.Core.PatientRoot patient, Cqm.Models.Core.MeasurementPeriod period, Cqm.Models.Core.LogicResult result)
        {
            // !Negation keeps documented "not ordered" statin orders out of the numerator; those
            // same negated orders are what P in the exception method looks for.
            bool G = patient.MedicationsOrdered.Any(med => !med.Negation && TemporalOps.StartsDuring(med, period) && (med.ActivityCode.ValueSets.Contains(MedicationOrder_LowIntensityStatinTherapy) || med.ActivityCode.ValueSets.Contains(MedicationOrder_ModerateIntensityStatinTherapy) || med.ActivityCode.ValueSets.Contains(MedicationOrder_HighIntensityStatinTherapy)));

            // An active statin that merely overlaps the period satisfies the numerator, even with
            // no new order during it.
            bool H = patient.MedicationsActive.Any(med => TemporalOps.Overlaps(med, period) && (med.ActivityCode.ValueSets.Contains(MedicationActive_LowIntensityStatinTherapy) || med.ActivityCode.ValueSets.Contains(MedicationActive_ModerateIntensityStatinTherapy) || med.ActivityCode.ValueSets.Contains(MedicationActive_HighIntensityStatinTherapy)));

            if (G || H)
            {
                result.SetNumerator(1);

            }
        }
                    
        /// <summary>
        /// DenominatorException for the Measure
        /// </summary>
        public override void DenominatorException(Cqm.Models.Core.MeasureSubject subject, Cqm.Models.Core.PatientRoot patient, Cqm.Models.Core.MeasurementPeriod period, Cqm.Models.Core.LogicResult result)
        {
            // Either temporal form qualifies an order: one that starts together with the period,
            // or one that passes the start-before-end test with the flag set to true.
            bool I = patient.InterventionOrders.Any(io => (io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare) || io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory)) && (TemporalOps.StartsConcurrent(io, period) || TemporalOps.StartsBeforeEnd(io, period, TemporalUnit.Minute, TemporalBound.Low, 0, true)));

            // Performed interventions are matched against the same two identifiers as the orders
            // in I, under the same timing rule.
            bool J = patient.InterventionPerformed.Any(io => (io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare) || io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory)) && (TemporalOps.StartsConcurrent(io, period) || TemporalOps.StartsBeforeEnd(io, period, TemporalUnit.Minute, TemporalBound.Low, 0, true)));

            // Matching is by exact, case-sensitive code equality, so an encounter carrying the
            // code only through a value set would not count.
            bool K = patient.EncountersPerformed.Any(io => io.ActivityCode.Code == EncounterPerformed_EncounterForPalliativeCare && (TemporalOps.StartsConcurrent(io, period) || TemporalOps.StartsBeforeEnd(io, period, TemporalUnit.Minute, TemporalBound.Low, 0, true)));

            // L and M use Overlaps, so conditions that began before the period and were still
            // present during it qualify.
            bool L = patient.Diagnosis.Any(d => TemporalOps.Overlaps(d, period) && (d.ActivityCode.ValueSets.Contains(Diagnosis_StatinAssociatedMuscleSymptoms) || d.ActivityCode.ValueSets.Contains(Diagnosis_EndStageRenalDisease)));

            bool M = patient.Diagnosis.Any(d => TemporalOps.Overlaps(d, period) && (d.ActivityCode.ValueSets.Contains(Diagnosis_LiverDisease) || d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisA) || d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisB)));

            // Adverse events must fall within the period under During, while allergy records in O
            // only need to overlap it.
            bool N = patient.AdverseEvent.Any(med => TemporalOps.During(med, period) && med.ActivityCode.ValueSets.Contains(AdverseEvent_StatinAllergen));

            bool O = patient.AllergyIntolerance.Any(med => TemporalOps.Overlaps(med, period) && med.ActivityCode.ValueSets.Contains(AllergyIntolerance_StatinAllergen));

            // The NegationReason null test precedes ReasonCode in the && chain, so negated orders
            // without a reason are skipped rather than dereferenced. A reason outside
            // MedicalReason also fails.
            bool P = patient.MedicationsOrdered.Any(med => med.Negation && med.NegationReason != null && med.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason) && TemporalOps.StartsDuring(med, period) && (med.ActivityCode.ValueSets.Contains(MedicationOrder_LowIntensityStatinTherapy) || med.ActivityCode.ValueSets.Contains(MedicationOrder_ModerateIntensityStatinTherapy) || med.ActivityCode.ValueSets.Contains(MedicationOrder_HighIntensityStatinTherapy)));

            if ((patient.HasHospice(period) || patient.PalliativeCareInPeriod(period)) || I || J || K || L || M || N || O || P)
            {
                // Like the other methods, this only ever sets the flag; a false result leaves
                // whatever the LogicResult already held.
                result.SetDenominatorException(1);

            }
        }
    }
}
