/*
 * Decides, for one patient and one measurement period, the initial population, denominator
 * exclusion, numerator and denominator exception flags of the logic named Population3. Each
 * override searches the patient's record lists (diagnoses, procedures, lab tests, encounters,
 * medications, interventions, adverse events, allergies) for entries whose activity code belongs
 * to one of the value sets held in the constants below and whose timing fits the period. A method
 * that finds a match sets its flag to 1 on the LogicResult it was given, and one that finds none
 * writes nothing. The methods share no state besides these constants.
 */
using System;
using System.Globalization;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Population logic built on LogicEvaluator; its numerator is met by a statin order or an
    /// active statin medication within the period.
    /// </summary>
    public class CMS347v6Population3Evaluator : LogicEvaluator
    {
        // Constants
        private const string AdverseEvent_StatinAllergen = "2.16.840.1.113762.1.4.1110.42";
        /// <summary>
        /// Holds the same identifier as AdverseEvent_StatinAllergen, so adverse events and allergy
        /// entries are checked against one value set.
        /// </summary>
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
        /// Holds a single code rather than a value-set identifier, and DenominatorException
        /// compares it with ActivityCode.Code by exact string equality.
        /// </summary>
        private const string EncounterPerformed_EncounterForPalliativeCare = "Z51.5";
        private const string InterventionOrder_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";
        private const string InterventionOrder_PalliativeOrHospiceCare = "2.16.840.1.113883.3.600.1.1579";
        private const string LaboratoryTestPerformed_LDLCholesterol = "2.16.840.1.113883.3.526.3.1573";
        /// <summary>
        /// Each MedicationActive constant holds the same value set as its MedicationOrder
        /// counterpart below; the two families are kept apart so active medications and orders are
        /// matched through their own names.
        /// </summary>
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
        /// A negated statin order counts as a denominator exception only when its negation reason
        /// code belongs to this value set.
        /// </summary>
        private const string MedicalReason = "2.16.840.1.113883.3.526.3.1007";

        public CMS347v6Population3Evaluator()
        {
            Name = "Population3";
        }

        /// <summary>
        /// Sets the initial population flag only when every condition in the chain holds; if any
        /// fails, the result is left unchanged. The history checks (cardiovascular diagnoses,
        /// cardiac or carotid procedures, high LDL, hypercholesterolemia) use StartsBeforeEnd
        /// against the period, whereas the diabetes diagnosis must overlap the period and the
        /// encounter must fall during it.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var populationQualification =
                patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 40, true) &&
                patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 75, true) &&
                patient.Diagnosis.Any(d =>
                    d.Overlaps(period) && d.ActivityCode.ValueSets.Contains(Diagnosis_Diabetes)) &&
                !patient.Diagnosis.Any(d =>
                    d.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false) &&
                    (d.ActivityCode.ValueSets.Contains(Diagnosis_MyocardialInfarction) ||
                     d.ActivityCode.ValueSets.Contains(Diagnosis_CerebrovascularDiseaseStrokeTIA) ||
                     d.ActivityCode.ValueSets.Contains(Diagnosis_AtherosclerosisPeripheralArterialDisease) ||
                     d.ActivityCode.ValueSets.Contains(Diagnosis_IschemicHeartDiseaseCoronaryOcclusionRuptureThrombosis) ||
                     d.ActivityCode.ValueSets.Contains(Diagnosis_StableandUnstableAngina))) &&
                !patient.ProceduresPerformed.Any(d =>
                    d.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false) &&
                    (d.ActivityCode.ValueSets.Contains(ProcedurePerformed_PCI) ||
                     d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGSurgeries) ||
                     d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGPCIProcedure) ||
                     d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CarotidIntervention))) &&
                !patient.LaboratoryTestPerformed.Any(ltp =>
                        ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_LDLCholesterol) &&
                        ltp.Result != null && !string.IsNullOrEmpty(ltp.Result.Value) && !ltp.Result.IsTypeST && Convert.ToDouble(ltp.Result.Value, CultureInfo.InvariantCulture) >= 190 &&
                        ltp.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false)) &&
                !patient.Diagnosis.Any(d =>
                    d.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false) &&
                    d.ActivityCode.ValueSets.Contains(Diagnosis_Hypercholesterolemia)) &&
                patient.EncountersPerformed.Any(enc => (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) ||
                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||
                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientEncountersforPreventiveCare) ||
                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) ||
                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesOther) ||
                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesIndividualCounseling) ||
                                                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)) &&
                                                       enc.During(period));



            // There is no else branch, so when the chain is false the result keeps whatever it
            // already held.
            if (populationQualification)
            {
                result.SetPatientPopulation( (uint) 1);
            }
        }

        /// <summary>
        /// Excludes the patient when a rhabdomyolysis or breastfeeding diagnosis overlaps the
        /// period; a diagnosis that lies wholly outside the period is not matched here.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (patient.Diagnosis.Any(d =>
                    d.Overlaps(period) &&
                    (d.ActivityCode.ValueSets.Contains(Diagnosis_Rhabdomyolysis) ||
                     d.ActivityCode.ValueSets.Contains(Diagnosis_Breastfeeding))))
            {
                result.SetDenominatorExclusion((uint) 1);
            }
        }

        /// <summary>
        /// The numerator holds when a non-negated statin order of any of the three intensities
        /// starts during the period, or an active statin medication overlaps the period. Orders
        /// whose Negation is true are skipped here; those negated for a medical reason are counted
        /// in DenominatorException instead.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var numerator =
                patient.MedicationsOrdered.Any(med => med.Negation == false && med.StartsDuring(period) &&
                                                      (med.ActivityCode.ValueSets.Contains(MedicationOrder_LowIntensityStatinTherapy) ||
                                                       med.ActivityCode.ValueSets.Contains(MedicationOrder_ModerateIntensityStatinTherapy) ||
                                                       med.ActivityCode.ValueSets.Contains(MedicationOrder_HighIntensityStatinTherapy))) ||
                patient.MedicationsActive.Any(med => med.Overlaps(period) &&
                                                     (med.ActivityCode.ValueSets.Contains(MedicationActive_LowIntensityStatinTherapy) ||
                                                      med.ActivityCode.ValueSets.Contains(MedicationActive_ModerateIntensityStatinTherapy) ||
                                                      med.ActivityCode.ValueSets.Contains(MedicationActive_HighIntensityStatinTherapy)));

            if (numerator)
            {
                result.SetNumerator((uint) 1);
            }
        }

        /// <summary>
        /// Any one route marks an exception: a hospice or palliative intervention order or
        /// performed intervention, a palliative-care encounter matched by its exact code, end-stage
        /// renal disease, statin-associated muscle symptoms, hepatitis A or B or liver disease
        /// overlapping the period, a statin allergen adverse event during the period or an allergy
        /// overlapping it, or a statin order negated for a medical reason.
        /// </summary>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The intervention and encounter clauses accept a start concurrent with the period or
            // a StartsBeforeEnd match whose last argument is true, where the population clauses
            // pass false. Performed interventions are matched against the InterventionOrder_ value
            // sets. For negated orders, NegationReason is tested for null before ReasonCode is
            // read, so an order without a reason is simply not matched.
            var denominatorException =
                patient.InterventionOrders.Any(io => (io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare) || io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory)) &&
                                                     (io.StartsConcurrent(period) ||
                                                      io.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, true))) ||
                patient.InterventionPerformed.Any(io => (io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare) || io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory)) &&
                                                        (io.StartsConcurrent(period) ||
                                                         io.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, true))) ||
                patient.EncountersPerformed.Any(io => io.ActivityCode.Code == EncounterPerformed_EncounterForPalliativeCare &&
                                                      (io.StartsConcurrent(period) ||
                                                       io.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, true))) ||
                patient.Diagnosis.Any(d => d.Overlaps(period) &&
                                           (d.ActivityCode.ValueSets.Contains(Diagnosis_EndStageRenalDisease) ||
                                            d.ActivityCode.ValueSets.Contains(Diagnosis_StatinAssociatedMuscleSymptoms))) ||
                patient.Diagnosis.Any(d => d.Overlaps(period) &&
                                           (d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisA) ||
                                            d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisB) ||
                                            d.ActivityCode.ValueSets.Contains(Diagnosis_LiverDisease))) ||
                patient.AdverseEvent.Any(med => med.During(period) && med.ActivityCode.ValueSets.Contains(AdverseEvent_StatinAllergen)) ||
                patient.AllergyIntolerance.Any(med => med.Overlaps(period) && med.ActivityCode.ValueSets.Contains(AllergyIntolerance_StatinAllergen)) ||
                patient.MedicationsOrdered.Any(med => med.Negation == true && med.NegationReason != null && med.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason) &&
                                                      med.StartsDuring(period) &&
                                                      (med.ActivityCode.ValueSets.Contains(MedicationOrder_LowIntensityStatinTherapy) ||
                                                       med.ActivityCode.ValueSets.Contains(MedicationOrder_ModerateIntensityStatinTherapy) ||
                                                       med.ActivityCode.ValueSets.Contains(MedicationOrder_HighIntensityStatinTherapy)));

            // HasHospice and PalliativeCareInPeriod are tested before the local flag and || stops
            // at the first true one, but denominatorException has already been computed in full
            // above, so all of its queries run regardless.
            if (patient.HasHospice(period) ||
                patient.PalliativeCareInPeriod(period) ||
                denominatorException)
            {
                result.SetDenominatorException((uint) 1);
            }
        }
    }
}
