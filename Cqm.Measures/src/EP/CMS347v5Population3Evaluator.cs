/*
 * Decides, for one patient and one measurement period, which population-3 sets of CMS347v5 the
 * patient belongs to by querying the patient's QRDA clinical collections against value-set
 * identifiers. Each override builds a few independent boolean tests with LINQ Any and then applies
 * one combined condition. When that condition holds, it sets the matching count on the shared
 * LogicResult to 1; otherwise it writes nothing. PatientPopulation needs age, diabetes and a
 * qualifying visit with none of the listed cardiovascular, procedure, LDL or hypercholesterolemia
 * findings. The other three overrides only write their own count and read nothing the others
 * produce, so none depends on another's outcome.
 */
using System;
using System.Globalization;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Logic for one population of the measure. Every criterion is a value-set OID declared below
    /// and matched through ActivityCode.ValueSets, except one encounter code that is matched
    /// directly.
    /// </summary>
    public class CMS347v5Population3Evaluator : LogicEvaluator
    {
        /// <summary>
        /// AdverseEvent_StatinAllergen and AllergyIntolerance_StatinAllergen hold the same OID but
        /// are separate constants, so editing one leaves the other unchanged.
        /// </summary>
        const string AdverseEvent_StatinAllergen = "2.16.840.1.113762.1.4.1110.42";
        const string AllergyIntolerance_StatinAllergen = "2.16.840.1.113762.1.4.1110.42";
        const string Diagnosis_AtherosclerosisPeripheralArterialDisease = "2.16.840.1.113762.1.4.1047.21";
        const string Diagnosis_Breastfeeding = "2.16.840.1.113762.1.4.1047.73";
        const string Diagnosis_CerebrovascularDiseaseStrokeTIA = "2.16.840.1.113762.1.4.1047.44";
        const string Diagnosis_Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";
        const string Diagnosis_EndStageRenalDisease = "2.16.840.1.113883.3.526.3.353";
        const string Diagnosis_HepatitisA = "2.16.840.1.113883.3.464.1003.110.12.1024";
        const string Diagnosis_HepatitisB = "2.16.840.1.113883.3.67.1.101.1.269";
        const string Diagnosis_Hypercholesterolemia = "2.16.840.1.113762.1.4.1047.100";
        const string Diagnosis_IschemicHeartDiseaseCoronaryOcclusionRuptureThrombosis = "2.16.840.1.113762.1.4.1047.46";
        const string Diagnosis_LiverDisease = "2.16.840.1.113762.1.4.1047.42";
        const string Diagnosis_MyocardialInfarction = "2.16.840.1.113883.3.526.3.403";
        const string Diagnosis_PregnancyorOtherRelatedDiagnoses = "2.16.840.1.113883.3.600.1.1623";
        const string Diagnosis_Rhabdomyolysis = "2.16.840.1.113762.1.4.1047.102";
        const string Diagnosis_StableandUnstableAngina = "2.16.840.1.113762.1.4.1047.47";
        const string Diagnosis_StatinAssociatedMuscleSymptoms = "2.16.840.1.113762.1.4.1108.85";
        const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
        const string EncounterPerformed_OutpatientEncountersforPreventiveCare = "2.16.840.1.113883.3.526.3.1576";
        const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
        const string EncounterPerformed_PreventiveCareServicesOther = "2.16.840.1.113883.3.464.1003.101.12.1030";
        const string EncounterPerformed_PreventiveCareServicesIndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
        const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        /// <summary>
        /// Unlike every other constant, this is compared with ActivityCode.Code by exact string
        /// equality in DenominatorException rather than looked up in ValueSets, so the encounter's
        /// code must match it character for character.
        /// </summary>
        const string EncounterPerformed_EncounterForPalliativeCare = "Z51.5";
        const string InterventionOrder_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";
        const string InterventionOrder_PalliativeOrHospiceCare = "2.16.840.1.113883.3.600.1.1579";
        const string LaboratoryTestPerformed_LDLCholesterol = "2.16.840.1.113883.3.526.3.1573";
        /// <summary>
        /// Each MedicationActive constant shares its OID with the MedicationOrder constant of the
        /// same intensity below; Numerator tests orders and active medications as separate
        /// collections.
        /// </summary>
        const string MedicationActive_HighIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1572";
        const string MedicationActive_LowIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1574";
        const string MedicationActive_ModerateIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1575";
        const string MedicationOrder_HighIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1572";
        const string MedicationOrder_LowIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1574";
        const string MedicationOrder_ModerateIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1575";
        const string ProcedurePerformed_CABGSurgeries = "2.16.840.1.113883.3.666.5.694";
        const string ProcedurePerformed_CABGPCIProcedure = "2.16.840.1.113762.1.4.1138.566";
        const string ProcedurePerformed_CarotidIntervention = "2.16.840.1.113883.3.117.1.7.1.204";
        const string ProcedurePerformed_PCI = "2.16.840.1.113762.1.4.1045.67";

        public CMS347v5Population3Evaluator()
        {
            // Name is the only identifier this logic block sets for itself.
            Name = "Population3";
        }

        /// <summary>
        /// Sets the patient-population count to 1 when three things all hold: the age test, a
        /// diabetes diagnosis overlapping the period and a qualifying encounter during it. None of
        /// the four excluding findings (boolean1 to boolean4) may be present. The subject and
        /// calculation arguments are not read. Every test is computed before the final if, so all
        /// collections are scanned even when the age test already fails.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Age window: birth is compared with the period in Year units, 40 against the Low
            // bound and 75 against the High bound, both with the final flag true; both calls must
            // pass.
            var populationCriteria = Utils.TemporalOps.StartsBeforeStart(patient.Birth, period, Utils.TemporalUnit.Year, Utils.TemporalBound.Low, 40, true) &&
                                    Utils.TemporalOps.StartsBeforeStart(patient.Birth, period, Utils.TemporalUnit.Year, Utils.TemporalBound.High, 75, true);

            // Diabetes is tested with Overlaps against the period. The cardiovascular, procedure,
            // LDL and hypercholesterolemia tests below instead use StartsBeforeEnd with Minute
            // units, offset 0 and flag false.
            var boolean0 = patient.Diagnosis.Any(d => Utils.TemporalOps.Overlaps(d, period) && d.ActivityCode.ValueSets.Contains(Diagnosis_Diabetes));

            // Any one of the five cardiovascular value sets is enough. The OR group is
            // parenthesised so the timing test applies to all five, not only the first.
            var boolean1 = patient.Diagnosis.Any(d => Utils.TemporalOps.StartsBeforeEnd(d, period, Utils.TemporalUnit.Minute, Utils.TemporalBound.Low, 0, false) && 
                                                    (d.ActivityCode.ValueSets.Contains(Diagnosis_MyocardialInfarction) ||
                                                    d.ActivityCode.ValueSets.Contains(Diagnosis_CerebrovascularDiseaseStrokeTIA) ||
                                                    d.ActivityCode.ValueSets.Contains(Diagnosis_AtherosclerosisPeripheralArterialDisease) ||
                                                    d.ActivityCode.ValueSets.Contains(Diagnosis_IschemicHeartDiseaseCoronaryOcclusionRuptureThrombosis) ||
                                                    d.ActivityCode.ValueSets.Contains(Diagnosis_StableandUnstableAngina)));

            // Applies the same timing as boolean1 to the four procedure value sets; any match
            // removes the patient from this population.
            var boolean2 = patient.ProceduresPerformed.Any(d => Utils.TemporalOps.StartsBeforeEnd(d, period, Utils.TemporalUnit.Minute, Utils.TemporalBound.Low, 0, false) &&
                                                            (d.ActivityCode.ValueSets.Contains(ProcedurePerformed_PCI) ||
                                                            d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGSurgeries) ||
                                                            d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGPCIProcedure) ||
                                                            d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CarotidIntervention)));

            var boolean3 = patient.LaboratoryTestPerformed.Any(ltp => ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_LDLCholesterol) &&
                                                                ltp.Result != null && !string.IsNullOrEmpty(ltp.Result.Value) &&
                                                                !ltp.Result.IsTypeST && Convert.ToDouble(ltp.Result.Value, CultureInfo.InvariantCulture) >= 190 &&
                                                                Utils.TemporalOps.StartsBeforeEnd(ltp, period, Utils.TemporalUnit.Minute, Utils.TemporalBound.Low, 0, false));

            // Hypercholesterolemia uses the same StartsBeforeEnd timing as boolean1; a match
            // excludes the patient.
            var boolean4 = patient.Diagnosis.Any(d => Utils.TemporalOps.StartsBeforeEnd(d, period, Utils.TemporalUnit.Minute, Utils.TemporalBound.Low, 0, false) &&
                                                d.ActivityCode.ValueSets.Contains(Diagnosis_Hypercholesterolemia));

            // At least one encounter from any of the eight listed value sets must fall During the
            // period. The OR group is parenthesised so During applies to every alternative.
            var boolean5 = patient.EncountersPerformed.Any(enc => (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) ||
                                                                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                                                                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||
                                                                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientEncountersforPreventiveCare) ||
                                                                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) ||
                                                                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesOther) ||
                                                                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesIndividualCounseling) ||
                                                                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)) &&
                                                                Utils.TemporalOps.During(enc, period));

            // Requires boolean0 and boolean5 true and boolean1 through boolean4 all false. If the
            // test fails nothing is written, so the result keeps whatever count it already had.
            if (populationCriteria && boolean0 && !boolean1 && !boolean2 && !boolean3 && !boolean4 && boolean5)
            {
                result.SetPatientPopulation(1);
            }
        }

        /// <summary>
        /// Flags a denominator exclusion when any pregnancy-related, rhabdomyolysis or
        /// breastfeeding diagnosis overlaps the period. It does not check whether the patient is in
        /// the population.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (patient.Diagnosis.Any(d => Utils.TemporalOps.Overlaps(d, period) &&
                                                                (d.ActivityCode.ValueSets.Contains(Diagnosis_PregnancyorOtherRelatedDiagnoses) ||
                                                                d.ActivityCode.ValueSets.Contains(Diagnosis_Rhabdomyolysis) ||
                                                                d.ActivityCode.ValueSets.Contains(Diagnosis_Breastfeeding))))
            {
                result.SetDenominatorExclusion(1);
            }
        }

        /// <summary>
        /// Counts the patient in the numerator when a statin of any of the three intensities is
        /// either ordered with a start during the period (boolean0) or recorded as an active
        /// medication overlapping the period (boolean1). Either source alone is enough.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var boolean0 = patient.MedicationsOrdered.Any(med => Utils.TemporalOps.StartsDuring(med, period) &&
                                (med.ActivityCode.ValueSets.Contains(MedicationOrder_LowIntensityStatinTherapy) ||
                                med.ActivityCode.ValueSets.Contains(MedicationOrder_ModerateIntensityStatinTherapy) ||
                                med.ActivityCode.ValueSets.Contains(MedicationOrder_HighIntensityStatinTherapy)));

            var boolean1 = patient.MedicationsActive.Any(med => Utils.TemporalOps.Overlaps(med, period) &&
                                (med.ActivityCode.ValueSets.Contains(MedicationActive_LowIntensityStatinTherapy) ||
                                med.ActivityCode.ValueSets.Contains(MedicationActive_ModerateIntensityStatinTherapy) ||
                                med.ActivityCode.ValueSets.Contains(MedicationActive_HighIntensityStatinTherapy)));

           if (boolean0 || boolean1)
            {
                result.SetNumerator(1);
            }
        }

        /// <summary>
        /// Sets the exception when any of seven independent conditions holds. These are hospice or
        /// palliative care that was ordered, performed or recorded as an encounter; the listed
        /// renal, muscle-symptom, hepatitis or liver diagnoses overlapping the period; or a statin
        /// adverse event or allergy.
        /// </summary>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // For the hospice and palliative-care tests the event passes if it either
            // StartsConcurrent with the period or satisfies StartsBeforeEnd with the final flag
            // true, unlike the false flag used with that call in PatientPopulation.
            var boolean0 = patient.InterventionOrders.Any(io => (io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare) || io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory)) &&
                                                                (Utils.TemporalOps.StartsConcurrent(io, period) || Utils.TemporalOps.StartsBeforeEnd(io, period, Utils.TemporalUnit.Minute, Utils.TemporalBound.Low, 0, true)));

            // InterventionPerformed entries are matched against the InterventionOrder_ constants;
            // the OIDs are shared and only the collection differs.
            var boolean1 = patient.InterventionPerformed.Any(io => (io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare) || io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory)) &&
                                                                (Utils.TemporalOps.StartsConcurrent(io, period) || Utils.TemporalOps.StartsBeforeEnd(io, period, Utils.TemporalUnit.Minute, Utils.TemporalBound.Low, 0, true)));

            var boolean2 = patient.EncountersPerformed.Any(io => io.ActivityCode.Code == EncounterPerformed_EncounterForPalliativeCare &&
                                                                (Utils.TemporalOps.StartsConcurrent(io, period) || Utils.TemporalOps.StartsBeforeEnd(io, period, Utils.TemporalUnit.Minute, Utils.TemporalBound.Low, 0, true)));

            var boolean3 = patient.Diagnosis.Any(d => Utils.TemporalOps.Overlaps(d, period) &&
                                                (d.ActivityCode.ValueSets.Contains(Diagnosis_EndStageRenalDisease) ||
                                                d.ActivityCode.ValueSets.Contains(Diagnosis_StatinAssociatedMuscleSymptoms)));

            var boolean4 = patient.Diagnosis.Any(d => Utils.TemporalOps.Overlaps(d, period) &&
                                                    (d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisA) ||
                                                    d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisB) ||
                                                    d.ActivityCode.ValueSets.Contains(Diagnosis_LiverDisease)));

            // Adverse events must fall During the period, while the allergy test below only needs
            // to Overlap it.
            var boolean5 = patient.AdverseEvent.Any(med => Utils.TemporalOps.During(med, period) && med.ActivityCode.ValueSets.Contains(AdverseEvent_StatinAllergen));

            var boolean6 = patient.AllergyIntolerance.Any(med => Utils.TemporalOps.Overlaps(med, period) && med.ActivityCode.ValueSets.Contains(AllergyIntolerance_StatinAllergen));

            if (boolean0 || boolean1 || boolean2 || boolean3 || boolean4 || boolean5 || boolean6)
            {
                result.SetDenominatorException(1);
            }
        }
    }
}
