/*
 * Evaluates one population of a blood-pressure screening measure at encounter level rather than
 * patient level. PatientPopulation stores the qualifying screening encounters on the LogicResult
 * under one key. DenominatorExclusion, DenominatorException, Numerator and every helper read that
 * same list, and each of those steps removes the encounters it counts, so the order in which they
 * are called decides where an encounter is counted. The helpers place each encounter in a
 * blood-pressure band using the latest systolic and diastolic exams performed during it, and for
 * some bands also a high reading from the prior year. The numerator and exception paths then look
 * for same-day intervention, lab, diagnostic-study or medication orders, either placed or
 * declined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
namespace Cqm.Measures.EP
{

    /// <summary>
    /// Declares only constants and no instance fields, so all per-patient data travels through the
    /// patient and result arguments of each call.
    /// </summary>
    public class CMS22v11Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Constants shaped like OIDs are matched with ActivityCode.ValueSets.Contains or
        /// ReasonCode.ValueSets.Contains. The others (the EKG, follow-up-finding and BP exam
        /// entries) are compared with ActivityCode.Code as single codes.
        /// </summary>
        private const string Diagnosis_DiagnosisofHypertension = "2.16.840.1.113883.3.600.263";
        private const string DiagnosticStudyOrder_EKG12ChannelPanel = "34534-8";
        private const string DiagnosticStudyOrder_EKGstudy = "11524-6";
        private const string EncounterPerformed_EncountertoScreenforBloodPressure = "2.16.840.1.113883.3.600.1920";
        private const string InterventionOrder_DietaryRecommendations = "2.16.840.1.113883.3.600.1515";
        private const string InterventionOrder_FollowUpWithin4Weeks = "2.16.840.1.113883.3.526.3.1578";
        private const string InterventionOrder_Followup2to3monthsfinding = "183624006";
        private const string InterventionOrder_Followup4to6monthsfinding = "183625007";
        private const string InterventionOrder_LifestyleRecommendation = "2.16.840.1.113883.3.526.3.1581";
        private const string InterventionOrder_RecommendationtoIncreasePhysicalActivity = "2.16.840.1.113883.3.600.1518";
        private const string InterventionOrder_ReferralorCounselingforAlcoholConsumption = "2.16.840.1.113883.3.526.3.1583";
        private const string InterventionOrder_ReferraltoPrimaryCareorAlternateProvider = "2.16.840.1.113883.3.526.3.1580";
        private const string InterventionOrder_WeightReductionRecommended = "2.16.840.1.113883.3.600.1510";
        private const string LaboratoryTestOrder_LaboratoryTestsHypertension = "2.16.840.1.113883.3.600.1482";
        private const string MedicationOrder_PharmacologicTherapyforHypertension = "2.16.840.1.113883.3.526.1577";
        private const string Reason_FindingofElevatedBloodPressureorHypertension = "2.16.840.1.113762.1.4.1047.514";
        private const string Reason_MedicalReason = "2.16.840.1.113883.3.526.3.1007";
        private const string Reason_PatientDeclined = "2.16.840.1.113883.3.526.3.1582";
        private const string PhysicalExamPerformed_DiastolicBP = "8462-4";
        private const string PhysicalExamPerformed_SystolicBP = "8480-6";
        /// <summary>
        /// Key in result.Encounters under which PatientPopulation stores qualifying encounters and
        /// from which every later step reads and removes them.
        /// </summary>
        private const string HypertensionEncounters = "Hypertension Encounter";


        public CMS22v11Population1Evaluator() : base() {
           this.Name = "Population1";
        }

        /// <summary>
        /// Only this step adds to result.Encounters. The other steps work from what it stored, so
        /// it has to run before them for the same result.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, 
			MeasureScoring calculation, 
			PatientRoot patient, 
			MeasurementPeriod period, 
			LogicResult result) {
            // Tests the patient's birth against the start of the measurement period with an
            // 18-year offset and the inclusive flag set. Patients who fail get no encounters
            // stored and no population count.
            if (TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 18, true)) {
                // Keeps encounters that are not virtual, fall during the period and carry the
                // screening value set. The query is materialized into a list so the stored
                // encounters and the count below come from the same snapshot.
                var encQualifyingEncounterPerformedEncountertoScreenforBloodPressure = new List<EncounterRef>((from enc in patient.EncountersPerformed where !enc.Virtual && TemporalOps.During(enc, period) && enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncountertoScreenforBloodPressure) select enc));
                if (encQualifyingEncounterPerformedEncountertoScreenforBloodPressure.Count > 0) {
                    result.Encounters.Add(HypertensionEncounters, encQualifyingEncounterPerformedEncountertoScreenforBloodPressure);
                    // The population is counted per encounter, not per patient. For example, two
                    // qualifying visits in the period set the population to 2.
                    result.SetPatientPopulation((uint)encQualifyingEncounterPerformedEncountertoScreenforBloodPressure.Count);
                }
            }

        }

        public override void DenominatorExclusion(MeasureSubject subject, 
			PatientRoot patient, 
			MeasurementPeriod period, 
			LogicResult result) {
            // An encounter is excluded when some hypertension diagnosis passes the
            // start-before-start test against it with a zero-minute offset and also overlaps it.
            // Each encounter is tested on its own, so one long-running diagnosis can exclude
            // several encounters.
            List<EncounterRef> encExcludedDenominatorExclusion = new List<EncounterRef>((from ep in result.Encounters[HypertensionEncounters] where patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_DiagnosisofHypertension) && TemporalOps.StartsBeforeStart(d, ep, TemporalUnit.Minute, TemporalBound.Low, 0, false) && TemporalOps.Overlaps(d, ep)) select ep));
            if (encExcludedDenominatorExclusion.Count > 0) {
                // The count is taken from the excluded list before removal. Removing the
                // encounters keeps them out of the exception and numerator checks that read the
                // key afterwards.
                result.SetDenominatorExclusion((uint)encExcludedDenominatorExclusion.Count);
                foreach (var encExcluded in encExcludedDenominatorExclusion) {
                    result.Encounters[HypertensionEncounters].Remove(encExcluded);
                }
            }
        }

        public override void DenominatorException(MeasureSubject subject, 
			PatientRoot patient, 
			MeasurementPeriod period, 
			LogicResult result) {
            // Excepts an encounter when, on the same day, a systolic or diastolic exam is recorded
            // as negated with a medical reason or a patient-declined reason. The null checks on
            // NegationReason and ReasonCode let negated exams with no coded reason simply fail the
            // test instead of throwing.
            List<EncounterRef> encExceptionSECONDHYPERTENSIVEREADINGEXCLUSIONlc = new List<EncounterRef>((from qe in result.Encounters[HypertensionEncounters] where patient.PhysicalExamsPerformed.Any(pep => TemporalOps.StartsSameDay(pep, qe) && pep.Negation &&  pep.NegationReason != null && pep.NegationReason.ReasonCode != null && (
                pep.NegationReason.ReasonCode.ValueSets.Contains(Reason_MedicalReason) ||
                pep.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined)) 
                && (pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP ||
                pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP)
                ) select qe));
            // Elevated-band encounters are excepted when the patient declined, on the same day, a
            // 2-3 or 4-6 month follow-up, the referral, or any of the five lifestyle-type orders.
            // Only InterventionOrdersRefusals entries with Negation set and a patient-declined
            // reason count.
            List<EncounterRef> encExceptionELEVATEDBPREADINGSBP120to129AndDBPlessthan80lc = new List<EncounterRef>((from qe in EncounterWithElevatedBPReadingSBP120to129AndDBPlessthan80(patient, result) where patient.InterventionOrdersRefusals.Any(io => io.Negation && io.NegationReason != null && io.NegationReason.ReasonCode != null && io.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(io, qe) && (io.ActivityCode.Code == InterventionOrder_Followup2to3monthsfinding || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) || io.ActivityCode.Code == InterventionOrder_Followup4to6monthsfinding || io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation) || io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended) || io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations) || io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity) || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption))) select qe));
            // First-hypertensive-band encounters use the same declined-order test, but the
            // follow-up option is the within-4-weeks value set instead of the 2-3 or 4-6 month
            // codes.
            List<EncounterRef> encExceptionSECONDENCOUNTERlc = new List<EncounterRef>((from qe in EncounterWithFirstHypertensiveReadingSBPGreaterthanorEqualto130ORDBPGreaterthanorEqualto80(patient, result) where patient.InterventionOrdersRefusals.Any(io => io.Negation && io.NegationReason != null && io.NegationReason.ReasonCode != null && io.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(io, qe) && (io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) || io.ActivityCode.ValueSets.Contains(InterventionOrder_FollowUpWithin4Weeks) || io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation) || io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended) || io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations) || io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity) || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption))) select qe));
            // For the second 130-139/80-89 band, one declined same-day order of any kind is
            // enough, since the four Any checks are joined by ||. The kinds are hypertension lab
            // test, antihypertensive medication, either EKG code, or the intervention list used
            // for the elevated band.
            List<EncounterRef> encExceptionHIGHBPREADINGSBP130to139DBP80to89lc = new List<EncounterRef>((from qe in EncounterwithSecondHypertensiveReadingSBP130to139ORDBP80to89(patient, result) where patient.LaboratoryTestOrders.Any(lto => lto.Negation && lto.NegationReason != null && lto.NegationReason.ReasonCode != null && lto.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(lto, qe) && lto.ActivityCode.ValueSets.Contains(LaboratoryTestOrder_LaboratoryTestsHypertension)) || patient.MedicationsOrdered.Any(mo => mo.Negation && mo.NegationReason != null && mo.NegationReason.ReasonCode != null && mo.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(mo, qe) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_PharmacologicTherapyforHypertension)) || patient.DiagnosticStudyOrders.Any(dso => dso.Negation && dso.NegationReason != null && dso.NegationReason.ReasonCode != null && dso.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(dso, qe) && (dso.ActivityCode.Code == DiagnosticStudyOrder_EKGstudy || dso.ActivityCode.Code == DiagnosticStudyOrder_EKG12ChannelPanel)) || patient.InterventionOrdersRefusals.Any(io => io.Negation && io.NegationReason != null && io.NegationReason.ReasonCode != null && io.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(io, qe) && (io.ActivityCode.Code == InterventionOrder_Followup2to3monthsfinding || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) || io.ActivityCode.Code == InterventionOrder_Followup4to6monthsfinding || io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation) || io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended) || io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations) || io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity) || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption))) select qe));
            // Same declined-order test as the 130-139 band, applied to encounters whose latest
            // reading is at least 140 systolic or 90 diastolic with a prior-year high reading.
            List<EncounterRef> encExceptionHIGHBPREADINGSBP140ORDBPGreaterthanorEqualto90lc = new List<EncounterRef>((from qe in EncounterwithSecondHypertensiveReadingSBPGreaterthanorEqualto140ORDBPGreaterthanorEqualto90(patient, result) where patient.LaboratoryTestOrders.Any(lto => lto.Negation && lto.NegationReason != null && lto.NegationReason.ReasonCode != null && lto.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(lto, qe) && lto.ActivityCode.ValueSets.Contains(LaboratoryTestOrder_LaboratoryTestsHypertension)) || patient.MedicationsOrdered.Any(mo => mo.Negation && mo.NegationReason != null && mo.NegationReason.ReasonCode != null && mo.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(mo, qe) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_PharmacologicTherapyforHypertension)) || patient.DiagnosticStudyOrders.Any(dso => dso.Negation && dso.NegationReason != null && dso.NegationReason.ReasonCode != null && dso.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(dso, qe) && (dso.ActivityCode.Code == DiagnosticStudyOrder_EKGstudy || dso.ActivityCode.Code == DiagnosticStudyOrder_EKG12ChannelPanel)) || patient.InterventionOrdersRefusals.Any(io => io.Negation && io.NegationReason != null && io.NegationReason.ReasonCode != null && io.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(io, qe) && (io.ActivityCode.Code == InterventionOrder_Followup2to3monthsfinding || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) || io.ActivityCode.Code == InterventionOrder_Followup4to6monthsfinding || io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation) || io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended) || io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations) || io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity) || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption))) select qe));
            // The second-reading bands can overlap. A 150/85 encounter with a prior high reading
            // is in both the 130-139/80-89 list (through diastolic 85) and the 140/90 list, yet
            // after Union it is removed and counted only once.
            List<EncounterRef> encExcludedDenominatorException = new List<EncounterRef>(encExceptionSECONDHYPERTENSIVEREADINGEXCLUSIONlc.Union(encExceptionELEVATEDBPREADINGSBP120to129AndDBPlessthan80lc).Union(encExceptionSECONDENCOUNTERlc).Union(encExceptionHIGHBPREADINGSBP130to139DBP80to89lc).Union(encExceptionHIGHBPREADINGSBP140ORDBPGreaterthanorEqualto90lc));
            if (encExcludedDenominatorException.Count() > 0) {
                result.SetDenominatorException((uint)(encExcludedDenominatorException.Count()));
                foreach (var encExcluded in encExcludedDenominatorException) {
                    result.Encounters[HypertensionEncounters].Remove(encExcluded);
                }
            }
        }

        /// <summary>
        /// Evaluates the five numerator paths against whatever encounters are still listed under
        /// the key when it is called.
        /// </summary>
        public override void Numerator(MeasureSubject subject, 
			PatientRoot patient, 
			MeasurementPeriod period, 
			LogicResult result) {
            // Union removes duplicates, so an encounter matching several numerator paths is
            // counted once.
            List<EncounterRef> encMetNumerator = new List<EncounterRef>((NUM0010(patient, period, result).Union(NUM0020(patient, period, result)).Union(NUM0030(patient, period, result)).Union(NUM0040(patient, period, result)).Union(NUM0050(patient, period, result))));
            // Matched encounters are removed after counting. Once all four steps have run, the
            // list holds only encounters that landed in none of the categories.
            if (encMetNumerator.Count > 0) {
                result.SetNumerator((uint)encMetNumerator.Count);
                foreach (var encMet in encMetNumerator) {
                    result.Encounters[HypertensionEncounters].Remove(encMet);
                }
            }
        }

		#region FunctionalOps

		/// <summary>
		/// Returns encounters that have a same-day, non-negated intervention order from any of the
		/// five lifestyle, weight, diet, activity or alcohol value sets.
		/// </summary>
		private List<EncounterRef> EncounterWithOrderForInterventionForHypertension(PatientRoot patient, LogicResult result) {
            return new List<EncounterRef>((from qe in result.Encounters[HypertensionEncounters] where patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe) && (
                    io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation) || 
                    io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended) || 
                    io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations) || 
                    io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity) || 
                    io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption)) 
                    && !io.Negation) select qe));
        }

        /// <summary>
        /// Returns encounters with a same-day referral order that is not negated and whose
        /// NegationReason carries a reason code in the elevated-blood-pressure finding value set.
        /// </summary>
        private List<EncounterRef> EncounterReferralAlternateProviderHighBPReading(PatientRoot patient, LogicResult result) {
            return new List<EncounterRef>((from qe in result.Encounters[HypertensionEncounters] where patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe) && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) && !io.Negation && io.NegationReason != null && io.NegationReason.ReasonCode.ValueSets.Contains(Reason_FindingofElevatedBloodPressureorHypertension)) select qe));
        }

        /// <summary>
        /// First hypertensive reading: the latest reading during the encounter is at least 130
        /// systolic or at least 80 diastolic, and there is no high reading in the prior year.
        /// </summary>
        private List<EncounterRef> EncounterWithFirstHypertensiveReadingSBPGreaterthanorEqualto130ORDBPGreaterthanorEqualto80(PatientRoot patient, LogicResult result) {
            // Built once, outside the per-encounter lambda, so the prior-year search is not
            // repeated for every encounter.
            var encWithHighBPReadingWithInYearPrior = EncounterWithHighBPReadingWithInYearPrior(patient, result);

            return new List<EncounterRef>(result.Encounters[HypertensionEncounters].Where(qe =>
            {
                // Encounters with a prior-year high reading are left to the second-reading
                // helpers, which return Contains on this same list. So an encounter never falls in
                // both the first band and a second band.
                if (encWithHighBPReadingWithInYearPrior.Contains(qe))
                    return false;

                // Picks the latest systolic exam during the encounter by sorting on
                // EffectiveTime.Low ascending and taking the last one. OrderBy is stable, so of
                // two exams with the same start the later one in the patient's list wins. The
                // result is null when there is none.
                PhysicalExamPerformedRef SystolicBPResult = patient.PhysicalExamsPerformed
                    .Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP)
                    .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                PhysicalExamPerformedRef DiastolicBPResult = patient.PhysicalExamsPerformed
                     .Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP)
                     .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

                // Both readings need a value. IsTypeST must compare equal to false on both, so a
                // null IsTypeST also sends the encounter to return false.
                if (SystolicBPResult?.Result?.Value != null && DiastolicBPResult?.Result?.Value != null)
                {
                    if (SystolicBPResult?.Result?.IsTypeST == false && DiastolicBPResult?.Result?.IsTypeST == false)
                    {
                        //Results can be compared
                        if ((SystolicBPResult != null && SystolicBPResult?.Result.Value.ToDouble() >= 130) ||
                            (DiastolicBPResult != null && DiastolicBPResult?.Result.Value.ToDouble() >= 80))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }));
        }

        /// <summary>
        /// Second reading at 140 systolic or 90 diastolic or above: the same latest-reading
        /// selection as the first band, but the encounter must be in the prior-year high-reading
        /// list.
        /// </summary>
        private List<EncounterRef> EncounterwithSecondHypertensiveReadingSBPGreaterthanorEqualto140ORDBPGreaterthanorEqualto90(PatientRoot patient, LogicResult result) {

            var encWithHighBPReadingWithInYearPrior = EncounterWithHighBPReadingWithInYearPrior(patient, result);

            return new List<EncounterRef>(result.Encounters[HypertensionEncounters].Where(qe =>
            {
                PhysicalExamPerformedRef SystolicBPResult = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                PhysicalExamPerformedRef DiastolicBPResult = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                if (SystolicBPResult?.Result?.Value != null && DiastolicBPResult?.Result?.Value != null) {
                    if (SystolicBPResult?.Result?.IsTypeST == false && DiastolicBPResult?.Result?.IsTypeST == false) {
                        //Results can be compared
                        if (
                        (SystolicBPResult != null && SystolicBPResult?.Result.Value.ToDouble() >= 140) || 
                        (DiastolicBPResult != null && DiastolicBPResult?.Result.Value.ToDouble() >= 90)) 
                        {
                            // The band matched, so prior-year membership decides. For example,
                            // 145/70 after a 150/95 reading in the prior year is included, while
                            // the same 145/70 with no such reading goes to the first-hypertensive
                            // helper instead.
                            return encWithHighBPReadingWithInYearPrior.Contains(qe);
                        }
                    }
                }
                return false;
            }));
        }
        /// <summary>
        /// Second reading in the 130-139 systolic or 80-89 diastolic band, again limited to
        /// encounters with a prior-year high reading.
        /// </summary>
        private List<EncounterRef> EncounterwithSecondHypertensiveReadingSBP130to139ORDBP80to89(PatientRoot patient, LogicResult result)
        {

            var encWithHighBPReadingWithInYearPrior = EncounterWithHighBPReadingWithInYearPrior(patient, result);

            return new List<EncounterRef>(result.Encounters[HypertensionEncounters].Where(qe =>
            {
                PhysicalExamPerformedRef SystolicBPResult = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                PhysicalExamPerformedRef DiastolicBPResult = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                if (SystolicBPResult?.Result?.Value != null && DiastolicBPResult?.Result?.Value != null) {
                    if (SystolicBPResult?.Result?.IsTypeST == false && DiastolicBPResult?.Result?.IsTypeST == false) {

                        // Either range alone is enough, and the other value is not capped. So
                        // 150/85 matches here through diastolic 85 and also matches the 140/90
                        // helper.
                        if (
                        (SystolicBPResult != null && (SystolicBPResult?.Result.Value.ToDouble() >= 130 && SystolicBPResult?.Result.Value.ToDouble() < 140)) || 
                        (DiastolicBPResult != null && (DiastolicBPResult?.Result.Value.ToDouble() >= 80 && DiastolicBPResult?.Result.Value.ToDouble() < 90))) 
                        {
                            // Requires a prior-year high reading, which makes this band and the
                            // first-hypertensive band mutually exclusive for any one encounter.
                            return encWithHighBPReadingWithInYearPrior.Contains(qe);
                        }
                    }
                }
                return false;
            }));
        }

        /// <summary>
        /// Elevated band: the latest systolic and diastolic during the encounter. This band does
        /// not look at prior-year readings.
        /// </summary>
        private List<EncounterRef> EncounterWithElevatedBPReadingSBP120to129AndDBPlessthan80(PatientRoot patient, LogicResult result) {

            return new List<EncounterRef>(result.Encounters[HypertensionEncounters].Where(qe =>
            {
                PhysicalExamPerformedRef SystolicBPResult = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                PhysicalExamPerformedRef DiastolicBPResult = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

                if (SystolicBPResult?.Result?.Value != null && DiastolicBPResult?.Result?.Value != null)
                    if (SystolicBPResult?.Result?.IsTypeST == false && DiastolicBPResult?.Result?.IsTypeST == false)
                        if (SystolicBPResult != null && SystolicBPResult?.Result.Value.ToDouble() >= 120 && SystolicBPResult != null && SystolicBPResult?.Result.Value.ToDouble() <= 129 && DiastolicBPResult != null && DiastolicBPResult?.Result.Value.ToDouble() < 80)
                        {
                            return true;
                        }
                return false;
            }));
        }

        /// <summary>
        /// Returns encounters whose latest readings during the encounter are both above 0 and reach
        /// 140 systolic or 90 diastolic, using the same selection and IsTypeST rule as the band
        /// helpers.
        /// </summary>
        private List<EncounterRef> EncounterWithHighBPReading(PatientRoot patient, LogicResult result) {
            return new List<EncounterRef>(result.Encounters[HypertensionEncounters].Where(qe =>
            {
                PhysicalExamPerformedRef SystolicBPResult = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                PhysicalExamPerformedRef DiastolicBPResult = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                if (SystolicBPResult?.Result?.Value != null && DiastolicBPResult?.Result?.Value != null) {
                    if (SystolicBPResult?.Result?.IsTypeST == false && DiastolicBPResult?.Result?.IsTypeST == false) {
                        //Results can be compared
                        if (
                        (SystolicBPResult != null && (SystolicBPResult?.Result.Value.ToDouble() > 0) && 
                        (DiastolicBPResult?.Result != null && (DiastolicBPResult?.Result.Value.ToDouble() > 0)) &&
                        ((SystolicBPResult?.Result.Value.ToDouble() >= 140) ||
                        (DiastolicBPResult?.Result.Value.ToDouble() >= 90))))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }));
        }

        /// <summary>
        /// Flags encounters that have a high reading in the year before them. The first- and
        /// second-hypertensive helpers use this list to tell a first reading from a second one.
        /// </summary>
        private List<EncounterRef> EncounterWithHighBPReadingWithInYearPrior(PatientRoot patient, LogicResult result) {
            return new List<EncounterRef>(result.Encounters[HypertensionEncounters].Where(qe =>
            {
                // Takes exams that pass a start-before-start test against the encounter with a
                // one-year offset on the high bound, not exams during the encounter, and keeps the
                // latest by EffectiveTime.Low.
                PhysicalExamPerformedRef SystolicBPResult = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.StartsBeforeStart(pep, qe, TemporalUnit.Year, TemporalBound.High, 1, true) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                PhysicalExamPerformedRef DiastolicBPResult = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.StartsBeforeStart(pep, qe, TemporalUnit.Year, TemporalBound.High, 1, true) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                if (SystolicBPResult?.Result?.Value != null && DiastolicBPResult?.Result?.Value != null) {
                    // No IsTypeST check is made here. Both values must be above 0 and at least one
                    // must be high: 150/85 and 130/95 qualify, while 138/88 does not.
                    if (
                    (SystolicBPResult != null && (SystolicBPResult?.Result.Value.ToDouble() > 0)) && 
                    (DiastolicBPResult?.Result != null && (DiastolicBPResult?.Result.Value.ToDouble() > 0)) && 
                    ((SystolicBPResult?.Result.Value.ToDouble() >= 140) || 
                    (DiastolicBPResult?.Result.Value.ToDouble() >= 90))) {
                        return true;
                    }
                }
                return false;
            }));
        }

		#endregion

		#region StratumOps

		#endregion

		#region NumeratorOps

		/// <summary>
		/// Normal reading: the latest systolic is at least 1 and below 120 and the latest diastolic
		/// at least 1 and below 80. For example, 119/79 counts, while 0/0 and 120/70 do not. Readings
		/// without a result are filtered out before the latest is chosen.
		/// </summary>
		private List<EncounterRef> NUM0010(PatientRoot patient, MeasurementPeriod period, LogicResult result) {
            return new List<EncounterRef>(result.Encounters[HypertensionEncounters].Where(qe =>
            {
                PhysicalExamPerformedRef SystolicBPResult0 = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP && pep.Result != null).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                PhysicalExamPerformedRef DiastolicBPResult0 = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP && pep.Result != null).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                // If no exam with a Result was found, the ?. chains give null and the lifted >=
                // and < comparisons give false. So an encounter missing either reading is simply
                // not a normal-reading match.
                return (SystolicBPResult0?.Result.Value != null && SystolicBPResult0?.Result.Value.ToDouble() >= 1 && SystolicBPResult0?.Result.Value.ToDouble() < 120 && DiastolicBPResult0?.Result.Value != null && DiastolicBPResult0?.Result.Value.ToDouble() >= 1 && DiastolicBPResult0?.Result.Value.ToDouble() < 80);
            }));
        }

        private List<EncounterRef> NUM0020(PatientRoot patient, MeasurementPeriod period, LogicResult result) {
            // Because && binds tighter than ||, an elevated encounter qualifies in one of two
            // ways. Either it has a same-day 2-3 or 4-6 month follow-up plus one of the five
            // lifestyle-type orders, or it has the referral order alone with the elevated-BP
            // finding reason. These checks read InterventionOrders, not the refusal list, and do
            // not test Negation.
            return new List<EncounterRef>((from qe in EncounterWithElevatedBPReadingSBP120to129AndDBPlessthan80(patient, result) where patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe) && (io.ActivityCode.Code == InterventionOrder_Followup2to3monthsfinding || io.ActivityCode.Code == InterventionOrder_Followup4to6monthsfinding)) && patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe) && (io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation) || io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended) || io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations) || io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity) || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption))) || patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe) && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) && io.NegationReason != null && io.NegationReason.ReasonCode.ValueSets.Contains(Reason_FindingofElevatedBloodPressureorHypertension)) select qe));
        }

        private List<EncounterRef> NUM0030(PatientRoot patient, MeasurementPeriod period, LogicResult result) {
            // First-hypertensive encounters qualify with a same-day follow-up within 4 weeks plus
            // a lifestyle-type order, or with the referral order carrying the elevated-BP finding
            // reason.
            return new List<EncounterRef>((from qe in EncounterWithFirstHypertensiveReadingSBPGreaterthanorEqualto130ORDBPGreaterthanorEqualto80(patient, result) where patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe) && io.ActivityCode.ValueSets.Contains(InterventionOrder_FollowUpWithin4Weeks)) && patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe) && (io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation) || io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended) || io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations) || io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity) || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption))) || patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe) && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) && io.NegationReason != null && io.NegationReason.ReasonCode.ValueSets.Contains(Reason_FindingofElevatedBloodPressureorHypertension)) select qe));
        }

        private List<EncounterRef> NUM0040(PatientRoot patient, MeasurementPeriod period, LogicResult result) {
            // Second 130-139/80-89 encounters qualify with three same-day orders: a 2-3 or 4-6
            // month follow-up, an EKG or hypertension lab order, and a lifestyle-type order.
            // Otherwise the referral with the finding reason is enough.
            return new List<EncounterRef>((from qe in EncounterwithSecondHypertensiveReadingSBP130to139ORDBP80to89(patient, result) where patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe) && (io.ActivityCode.Code == InterventionOrder_Followup2to3monthsfinding || io.ActivityCode.Code == InterventionOrder_Followup4to6monthsfinding)) && ((patient.DiagnosticStudyOrders.Any(dso => TemporalOps.StartsSameDay(dso, qe) && (dso.ActivityCode.Code == DiagnosticStudyOrder_EKGstudy || dso.ActivityCode.Code == DiagnosticStudyOrder_EKG12ChannelPanel)) || patient.LaboratoryTestOrders.Any(lto => TemporalOps.StartsSameDay(lto, qe) && lto.ActivityCode.ValueSets.Contains(LaboratoryTestOrder_LaboratoryTestsHypertension))) && patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe) && (io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation) || io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended) || io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations) || io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity) || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption)))) || patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe) && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) && io.NegationReason != null && io.NegationReason.ReasonCode.ValueSets.Contains(Reason_FindingofElevatedBloodPressureorHypertension)) select qe));
        }

        private List<EncounterRef> NUM0050(PatientRoot patient, MeasurementPeriod period, LogicResult result) {
            // Second 140/90 encounters qualify with all of these on the same day: a follow-up
            // within 4 weeks, an EKG or lab order, an antihypertensive medication order, and a
            // lifestyle-type order. Otherwise the referral order with the finding reason alone
            // qualifies.
            return new List<EncounterRef>((from qe in EncounterwithSecondHypertensiveReadingSBPGreaterthanorEqualto140ORDBPGreaterthanorEqualto90(patient, result) where patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe) && io.ActivityCode.ValueSets.Contains(InterventionOrder_FollowUpWithin4Weeks)) && (((patient.DiagnosticStudyOrders.Any(dso => TemporalOps.StartsSameDay(dso, qe) && (dso.ActivityCode.Code == DiagnosticStudyOrder_EKGstudy || dso.ActivityCode.Code == DiagnosticStudyOrder_EKG12ChannelPanel)) || patient.LaboratoryTestOrders.Any(lto => TemporalOps.StartsSameDay(lto, qe) && lto.ActivityCode.ValueSets.Contains(LaboratoryTestOrder_LaboratoryTestsHypertension))) && patient.MedicationsOrdered.Any(lto => TemporalOps.StartsSameDay(lto, qe) && lto.ActivityCode.ValueSets.Contains(MedicationOrder_PharmacologicTherapyforHypertension))) && patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe) && (io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation) || io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended) || io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations) || io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity) || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption)))) || patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe) && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) && io.NegationReason != null && io.NegationReason.ReasonCode.ValueSets.Contains(Reason_FindingofElevatedBloodPressureorHypertension)) select qe));
        }

		#endregion

	}

}
