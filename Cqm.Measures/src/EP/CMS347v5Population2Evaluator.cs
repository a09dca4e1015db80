/*
 * Computes one population's results for a single patient record by matching the patient's clinical
 * entries against value-set identifiers and timing them against the measurement period. Each of
 * the four overridden clauses scans the relevant patient collections with LINQ Any, folds the
 * matches into boolean flags, and sets its own count to 1 on the shared LogicResult when the
 * combined condition holds. No clause reads another clause's outcome or resets a value to 0. The
 * evaluator keeps no per-patient state beyond its constant identifiers, so the same instance can
 * evaluate many patients in turn.
 */
using System;
using System.Globalization;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Supplies the PatientPopulation, DenominatorExclusion, Numerator and DenominatorException
    /// overrides of LogicEvaluator for this population. Each override only ever sets a flag, so a
    /// patient that matches nothing leaves the result untouched.
    /// </summary>
    public class CMS347v5Population2Evaluator : LogicEvaluator
    {
        #region Valuesets
        /// <summary>
        /// Identifiers matched against ActivityCode.ValueSets. Some pairs share the same string:
        /// the two statin allergen entries, and each active/order statin intensity pair. Editing
        /// one member of a pair without the other makes the clauses that use them disagree.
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
        /// Unlike the other constants, this is a single code. It is compared with ActivityCode.Code
        /// by string equality in DenominatorException rather than looked up in ValueSets.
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
        #endregion
        public CMS347v5Population2Evaluator() : base()
        {
            // Name labels which population this evaluator reports for the measure.
            Name = "Population2";
        }

        #region Clauses

        /// <summary>
        /// Sets the population to 1 only when every positive condition holds: the age test, a
        /// qualifying encounter, and either an elevated LDL result or a hypercholesterolemia
        /// diagnosis. Both cardiovascular lists must also come back empty. Nothing is set
        /// otherwise.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Age test delegated to TemporalOps. The birth entry's start is compared with the
            // period's start using a 20-unit offset in years from the low bound, and the final
            // true argument governs how the boundary case is treated.
            bool CQMCommon_d_DenomBirthDateMinTwentySubject = Utils.TemporalOps.StartsBeforeStart(patient.Birth, period, Utils.TemporalUnit.Year, Utils.TemporalBound.Low, 20, true);

            // Needs at least one encounter whose code falls in any of the eight visit value sets
            // and which lies During the period. Encounters matching a value set but falling
            // outside the period do not qualify.
            bool CQMCommon_i_PrimCareOrCardList = patient.EncountersPerformed.Any(enc => (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientEncountersforPreventiveCare) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesOther) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesIndividualCounseling) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)) && Utils.TemporalOps.During(enc, period));

            bool CQMCommon_e_LDLCholesterolElevatedList = patient.LaboratoryTestPerformed.Any(ltp => ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_LDLCholesterol) && ltp.Result is not null && !string.IsNullOrEmpty(ltp.Result.Value) && !ltp.Result.IsTypeST && Convert.ToDouble(ltp.Result.Value, CultureInfo.InvariantCulture) >= 190 && Utils.TemporalOps.StartsBeforeEnd(ltp, period, Utils.TemporalUnit.Minute, Utils.TemporalBound.Low, 0, false));

            // Alternative to the LDL result in the population test. It uses the same
            // StartsBeforeEnd timing call as the LDL check and the two risk lists below.
            bool CQMCommon_g_HypercholesterolemiaList = patient.Diagnosis.Any(d => Utils.TemporalOps.StartsBeforeEnd(d, period, Utils.TemporalUnit.Minute, Utils.TemporalBound.Low, 0, false) && d.ActivityCode.ValueSets.Contains(Diagnosis_Hypercholesterolemia));

            // True when any diagnosis falls in one of the five cardiovascular value sets with the
            // shared StartsBeforeEnd timing. The population test negates it, so a match removes
            // the patient from this population.
            bool CQMCommon_h_AdvancedRiskFactorList = patient.Diagnosis.Any(d => Utils.TemporalOps.StartsBeforeEnd(d, period, Utils.TemporalUnit.Minute, Utils.TemporalBound.Low, 0, false) && (d.ActivityCode.ValueSets.Contains(Diagnosis_MyocardialInfarction) || d.ActivityCode.ValueSets.Contains(Diagnosis_CerebrovascularDiseaseStrokeTIA) || d.ActivityCode.ValueSets.Contains(Diagnosis_AtherosclerosisPeripheralArterialDisease) || d.ActivityCode.ValueSets.Contains(Diagnosis_IschemicHeartDiseaseCoronaryOcclusionRuptureThrombosis) || d.ActivityCode.ValueSets.Contains(Diagnosis_StableandUnstableAngina)));

            // Despite its name, this flag is true when a qualifying PCI, CABG or carotid procedure
            // is present. Like the diagnosis list above, it is negated in the population test, so
            // any such procedure keeps the population unset.
            bool CQMCommon_f_AbsenceOfAdvancedRiskFactorList = patient.ProceduresPerformed.Any(d => Utils.TemporalOps.StartsBeforeEnd(d, period, Utils.TemporalUnit.Minute, Utils.TemporalBound.Low, 0, false) && (d.ActivityCode.ValueSets.Contains(ProcedurePerformed_PCI) || d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGSurgeries) || d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGPCIProcedure) || d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CarotidIntervention)));

            // Worked trace: a patient who passes the age test, has an office visit During the
            // period and an LDL result of 200 gets population 1. The same patient with a PCI
            // procedure meeting the timing test makes the procedure flag true, and the population
            // is not set.
            if (CQMCommon_d_DenomBirthDateMinTwentySubject && CQMCommon_i_PrimCareOrCardList &&
                (CQMCommon_e_LDLCholesterolElevatedList || CQMCommon_g_HypercholesterolemiaList) &&
               !CQMCommon_h_AdvancedRiskFactorList && !CQMCommon_f_AbsenceOfAdvancedRiskFactorList)
                result.SetPatientPopulation(1);

        }

        /// <summary>
        /// Sets the exclusion to 1 from diagnoses alone. This clause does not check whether the
        /// population was set. It uses Overlaps rather than During, matching the test used for
        /// active medications and allergies elsewhere in this evaluator.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            //Pregnancy, Rhabdomyolysis or Breastfeeding Diagnosed during the measurement period
            if (patient.Diagnosis.Any(d => Utils.TemporalOps.Overlaps(d, period) && (d.ActivityCode.ValueSets.Contains(Diagnosis_PregnancyorOtherRelatedDiagnoses) || d.ActivityCode.ValueSets.Contains(Diagnosis_Rhabdomyolysis) || d.ActivityCode.ValueSets.Contains(Diagnosis_Breastfeeding))))
                result.SetDenominatorExclusion(1);
        }

        /// <summary>
        /// The patient counts in the numerator through either route: a statin order with
        /// StartsDuring timing, or an active statin that Overlaps the period. Any of the three
        /// intensity value sets satisfies either route.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            //Any high/moderate/low intensity statin therapy order starting during the measurement period
            bool CQMCommon_s_StatinMedOrderInMeasPeriodList = patient.MedicationsOrdered.Any(med => Utils.TemporalOps.StartsDuring(med, period) && (med.ActivityCode.ValueSets.Contains(MedicationOrder_LowIntensityStatinTherapy) || med.ActivityCode.ValueSets.Contains(MedicationOrder_ModerateIntensityStatinTherapy) || med.ActivityCode.ValueSets.Contains(MedicationOrder_HighIntensityStatinTherapy)));

            //An active high/moderate/low intensity statin therapy overlapping the measurement period
            bool CQMCommon_t_StatinMedActiveList = patient.MedicationsActive.Any(med => Utils.TemporalOps.Overlaps(med, period) && (med.ActivityCode.ValueSets.Contains(MedicationActive_LowIntensityStatinTherapy) || med.ActivityCode.ValueSets.Contains(MedicationActive_ModerateIntensityStatinTherapy) || med.ActivityCode.ValueSets.Contains(MedicationActive_HighIntensityStatinTherapy)));

            // Example: a patient with only an active moderate-intensity statin overlapping the
            // period, and no order at all, still gets numerator 1 because the two flags are OR'd.
            if (CQMCommon_s_StatinMedOrderInMeasPeriodList || CQMCommon_t_StatinMedActiveList)
                result.SetNumerator(1);
        }

        /// <summary>
        /// Combines five independent checks, and any one of them is enough. For palliative or
        /// hospice care, orders and performed interventions use the same two value sets, while
        /// encounters match the single palliative code by equality. All three sources accept either
        /// StartsConcurrent or StartsBeforeEnd, with true as the final argument. The flag named for
        /// cirrhosis actually checks end-stage renal disease and statin-associated muscle symptoms.
        /// Adverse events are timed with During, whereas diagnoses and allergies use Overlaps.
        /// </summary>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            //Palliative Care/Hospice within the measurement period
            bool CQMCommon_n_PalliativeCareTheMeasurementPeriodList = patient.InterventionOrders.Any(io => (io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare) || io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory)) && (Utils.TemporalOps.StartsConcurrent(io, period) || Utils.TemporalOps.StartsBeforeEnd(io, period, Utils.TemporalUnit.Minute, Utils.TemporalBound.Low, 0, true))) || patient.InterventionPerformed.Any(io => (io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare) || io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory)) && (Utils.TemporalOps.StartsConcurrent(io, period) || Utils.TemporalOps.StartsBeforeEnd(io, period, Utils.TemporalUnit.Minute, Utils.TemporalBound.Low, 0, true))) || patient.EncountersPerformed.Any(io => io.ActivityCode.Code == EncounterPerformed_EncounterForPalliativeCare && (Utils.TemporalOps.StartsConcurrent(io, period) || Utils.TemporalOps.StartsBeforeEnd(io, period, Utils.TemporalUnit.Minute, Utils.TemporalBound.Low, 0, true)));

            //ESRD or statin associated muscle symptoms diagnosed during the measurement period
            bool CQMCommon_o_ESRDorCirrhosisList = patient.Diagnosis.Any(d => Utils.TemporalOps.Overlaps(d, period) && (d.ActivityCode.ValueSets.Contains(Diagnosis_EndStageRenalDisease) ||
                                                                                                                        d.ActivityCode.ValueSets.Contains(Diagnosis_StatinAssociatedMuscleSymptoms)));

            //Hepatitis A/B or Liver disease diagnosed during the measurement period
            bool CQMCommon_q_HepatitisAandBAssessmentList = patient.Diagnosis.Any(d => Utils.TemporalOps.Overlaps(d, period) && (d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisA) ||
                                                                                                                        d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisB) ||
                                                                                                                        d.ActivityCode.ValueSets.Contains(Diagnosis_LiverDisease)));

            //Adverse event to a statin during the measurement period
            bool CQMCommon_p_StatinRelatedAdverseReactionList = patient.AdverseEvent.Any(med => Utils.TemporalOps.During(med, period) && med.ActivityCode.ValueSets.Contains(AdverseEvent_StatinAllergen));

            //Pt. allergic to a statin has an allergy/intolerance to statins during the measurement period
            bool CQMCommon_p_StatinAllergenInAllergyList = patient.AllergyIntolerance.Any(med => Utils.TemporalOps.Overlaps(med, period) && med.ActivityCode.ValueSets.Contains(AllergyIntolerance_StatinAllergen));

            // Example: a statin allergy entry that Overlaps the period, with every other flag
            // false, still sets the exception to 1. No clause clears the exception once it is set.
            if (CQMCommon_n_PalliativeCareTheMeasurementPeriodList || CQMCommon_o_ESRDorCirrhosisList || CQMCommon_q_HepatitisAandBAssessmentList || CQMCommon_p_StatinRelatedAdverseReactionList || CQMCommon_p_StatinAllergenInAllergyList)
                result.SetDenominatorException(1);
        }
        #endregion

    }
}
