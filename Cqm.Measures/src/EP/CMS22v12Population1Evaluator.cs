/*
 * Scores blood-pressure screening encounters for one population of a measure, counting per
 * encounter rather than per patient. PatientPopulation gathers the qualifying encounters into a
 * list in the LogicResult, stored under the HypertensionEncounters key. DenominatorExclusion,
 * DenominatorException and Numerator then each pick encounters from that list, record a count, and
 * remove what they picked, so each step sees only what earlier steps left. The private helpers
 * sort an encounter into a band. They use the latest systolic and diastolic readings taken during
 * it, and whether a reading of 140/90 or higher started in the year before it. The numerator and
 * exception rules then look for same-day orders, or for refusals the patient declined, that fit
 * each band.
 */
using Cqm.Models.Core;
using Cqm.Measures.Utils;

using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Holds no per-patient fields. Every override and helper reads the PatientRoot it is given and
    /// reads or writes the shared encounter list in the LogicResult, so the results depend on which
    /// steps have already removed encounters.
    /// </summary>
    public class CMS22v12Population1Evaluator : LogicEvaluator
    {
        // Valuesets
        private const string Diagnosis_DiagnosisofHypertension = "2.16.840.1.113883.3.600.263";
        /// <summary>
        /// This code and the next are the only diagnostic study orders checked: they count as an
        /// EKG order in NUM0040 and NUM0050 and as a declined EKG in the exception rules.
        /// </summary>
        private const string DiagnosticStudyOrder_EKG12ChannelPanel = "34534-8";
        private const string DiagnosticStudyOrder_EKGstudy = "11524-6";
        private const string MedicationOrder_PharmacologicTherapyforHypertension = "2.16.840.1.113883.3.526.1577";
        private const string LaboratoryTestOrder_LaboratoryTestsHypertension = "2.16.840.1.113883.3.600.1482";
        private const string EncounterPerformed_EncountertoScreenforBloodPressure = "2.16.840.1.113883.3.600.1920";
        private const string InterventionOrder_LifestyleRecommendation = "2.16.840.1.113883.3.526.3.1581";
        private const string InterventionOrder_ReferraltoPrimaryCareorAlternateProvider = "2.16.840.1.113883.3.526.3.1580";
        /// <summary>
        /// This follow-up is a value set, unlike the 2-3 and 4-6 month follow-ups below, which are
        /// single codes. It belongs to the first-reading and 140/90 rules, while the other two
        /// belong to the elevated and 130-139 rules.
        /// </summary>
        private const string InterventionOrder_FollowUpWithin4Weeks = "2.16.840.1.113883.3.526.3.1578";
        private const string InterventionOrder_Followup2to3monthsfinding = "183624006";
        private const string InterventionOrder_Followup4to6monthsfinding = "183625007";
        private const string InterventionOrder_WeightReductionRecommended = "2.16.840.1.113883.3.600.1510";
        private const string InterventionOrder_DietaryRecommendations = "2.16.840.1.113883.3.600.1515";
        private const string InterventionOrder_RecommendationtoIncreasePhysicalActivity = "2.16.840.1.113883.3.600.1518";
        private const string InterventionOrder_ReferralorCounselingforAlcoholConsumption = "2.16.840.1.113883.3.526.3.1583";
        /// <summary>
        /// Read from NegationReason.ReasonCode on a referral order. The numerator rules use it as
        /// the reason a referral was made, not as a refusal.
        /// </summary>
        private const string Reason_FindingofElevatedBloodPressureorHypertension = "2.16.840.1.113762.1.4.1047.514";
        /// <summary>
        /// Accepted only by the exception for a negated BP exam. Every other refusal check in
        /// DenominatorException requires Reason_PatientDeclined.
        /// </summary>
        private const string Reason_MedicalReason = "2.16.840.1.113883.3.526.3.1007";
        private const string Reason_PatientDeclined = "2.16.840.1.113883.3.526.3.1582";

        // 8480-6 Systolic blood pressure
        private const string PhysicalExamPerformed_SystolicBP = "8480-6";

        // 8462-4 Diastolic blood pressure
        private const string PhysicalExamPerformed_DiastolicBP = "8462-4";

        // Components
        private const string HypertensionEncounters = "Hypertension Encounter";

        public CMS22v12Population1Evaluator()
        {
            // Name is the only state set when the evaluator is built.
            this.Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Age test against the measurement period with an 18-year offset. It does not filter
            // encounters; it only decides whether any of them are kept.
            bool Age18OrOlderBeforeMeasurementPeriod = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 18, true);
            // Keeps non-virtual encounters that fall during the period and carry the screening
            // value set. Telehealth-style encounters flagged Virtual are dropped here and never
            // reach the later steps.
            var encountersInPeriod = patient.EncountersPerformed.Where(enc => enc.Virtual == false && TemporalOps.During(enc, period)
                && enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncountertoScreenforBloodPressure)).ToList();

            // Both conditions must hold. If either fails, nothing is stored under
            // HypertensionEncounters, and the other overrides index that key directly.
            if (Age18OrOlderBeforeMeasurementPeriod && encountersInPeriod.Count > 0)
            {
                // This list is the shared state. The exclusion, exception and numerator steps each
                // remove the encounters they match, so it shrinks as evaluation goes on.
                result.Encounters.Add(HypertensionEncounters, encountersInPeriod);
                // The count is per encounter: a patient aged 40 with three screening visits in the
                // period gives a population of 3.
                result.SetPatientPopulation((uint)encountersInPeriod.Count());
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // An encounter is excluded when any hypertension diagnosis starts before the
            // encounter's start (zero-minute offset) and also overlaps the encounter. A diagnosis
            // recorded months earlier that still overlaps the visit excludes it; a diagnosis first
            // made after the visit does not.
            var denExpEncounters = result.Encounters[HypertensionEncounters].Where(ep => patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_DiagnosisofHypertension)
                                                            && TemporalOps.StartsBeforeStart(d, ep, TemporalUnit.Minute, TemporalBound.Low, 0, false)
                                                            && TemporalOps.Overlaps(d, ep))).ToList();
            if (denExpEncounters.Count > 0)
            {
                // The count is taken from the matched list before removal, so it equals the number
                // of excluded encounters.
                result.SetDenominatorExclusion((uint)denExpEncounters.Count);
                foreach (var encounters in denExpEncounters)
                {
                    // Removing them means every later read of this key, including the band helpers
                    // used below, no longer sees excluded visits. List.Remove drops one matching
                    // entry per call.
                    result.Encounters[HypertensionEncounters].Remove(encounters);
                }
            }
        }

        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // First exception set: a negated systolic or diastolic exam on the same day as the
            // visit, with a medical reason or a patient-declined reason. The NegationReason and
            // ReasonCode null checks come before any ValueSets access so that exams with no reason
            // recorded simply fail the test.
            var denExpEncounters = result.Encounters[HypertensionEncounters].Where(qe => patient.PhysicalExamsPerformed.Any(pep => TemporalOps.StartsSameDay(pep, qe)
                                                                       && pep.Negation
                                                                       && pep.NegationReason != null
                                                                       && pep.NegationReason.ReasonCode != null
                                                                       && (
                                                                       pep.NegationReason.ReasonCode.ValueSets.Contains(Reason_MedicalReason)
                                                                       || pep.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined)
                                                                       )
                                                                       && (
                                                                       pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP
                                                                       || pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP)
                                                                       )
                                                                       ).ToList();
            // Second set: visits in the elevated band, 120-129 over under 80, where the patient
            // declined a same-day intervention. The declined order can be a 2-3 or 4-6 month
            // follow-up, a referral, or any of the lifestyle, weight, diet, activity or alcohol
            // orders. Only Reason_PatientDeclined counts here.
            var denExpWithOutFollowupWithin4WeeksOrder = EncounterWithElevatedBPReadingSBP120to129AndDBPlessthan80(patient, result).Where(qe => patient.InterventionOrdersRefusals.Any(io => io.Negation &&
            io.NegationReason != null && io.NegationReason.ReasonCode != null &&
            io.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(io, qe)
                && (io.ActivityCode.Code == InterventionOrder_Followup2to3monthsfinding
                    || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider)
                    || io.ActivityCode.Code == InterventionOrder_Followup4to6monthsfinding
                    || io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation)
                    || io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended)
                    || io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations)
                    || io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity)
                    || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption))
                )).ToList();

            // Third set: visits with a first hypertensive reading, 130 or higher or 80 or higher,
            // with no high reading in the prior year. It takes a declined referral, a declined
            // follow-up within 4 weeks, or a declined lifestyle-type order. The 2-3 and 4-6 month
            // follow-ups are not in this list.
            var denExpWithOutLifestyleRecommendationOrder = EncounterWithFirstHypertensiveReadingSBPGreaterthanorEqualto130ORDBPGreaterthanorEqualto80(patient, result).Where(qe => patient.InterventionOrdersRefusals.Any(io => io.Negation &&
            io.NegationReason != null && io.NegationReason.ReasonCode != null &&
            io.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(io, qe)
                && (io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider)
                    || io.ActivityCode.ValueSets.Contains(InterventionOrder_FollowUpWithin4Weeks)
                    || io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation)
                    || io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended)
                    || io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations)
                    || io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity)
                    || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption))
                )).ToList();

            // Fourth set: second readings in the 130-139 or 80-89 band. A visit qualifies if the
            // patient declined any of these on the same day: a hypertension lab test, a
            // hypertension medication, either EKG code, or one of the intervention orders from the
            // elevated-band list. One declined item of any kind is enough.
            var denExpWithOutFollow1to4Weeks = EncounterwithSecondHypertensiveReadingSBP130to139ORDBP80to89(patient, result).Where(qe => (patient.LaboratoryTestOrders.Any(lto => lto.Negation &&
            lto.NegationReason != null && lto.NegationReason.ReasonCode != null &&
            lto.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(lto, qe)
                && lto.ActivityCode.ValueSets.Contains(LaboratoryTestOrder_LaboratoryTestsHypertension))
                || patient.MedicationsOrdered.Any(mo => mo.Negation &&
                mo.NegationReason != null && mo.NegationReason.ReasonCode != null &&
                mo.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(mo, qe)
                && mo.ActivityCode.ValueSets.Contains(MedicationOrder_PharmacologicTherapyforHypertension))
                || patient.DiagnosticStudyOrders.Any(dso => dso.Negation &&
                dso.NegationReason != null && dso.NegationReason.ReasonCode != null &&
                dso.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(dso, qe)
                && (dso.ActivityCode.Code == DiagnosticStudyOrder_EKGstudy ||
                dso.ActivityCode.Code == DiagnosticStudyOrder_EKG12ChannelPanel))
                || patient.InterventionOrdersRefusals.Any(io => io.Negation &&
                io.NegationReason != null && io.NegationReason.ReasonCode != null &&
                io.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(io, qe)
                    && (io.ActivityCode.Code == InterventionOrder_Followup2to3monthsfinding
                        || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider)
                        || io.ActivityCode.Code == InterventionOrder_Followup4to6monthsfinding
                        || io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation)
                        || io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended)
                        || io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations)
                        || io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity)
                        || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption))))
                ).ToList();

            // Fifth set: second readings of 140 or higher or 90 or higher, checked against the
            // same declined lab, medication, EKG and intervention list as the fourth set.
            var denExpWithOutFollow1Week = EncounterwithSecondHypertensiveReadingSBPGreaterthanorEqualto140ORDBPGreaterthanorEqualto90(patient, result).Where(qe => 
            (patient.LaboratoryTestOrders.Any(lto => lto.Negation &&
            lto.NegationReason != null && lto.NegationReason.ReasonCode != null &&
            lto.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(lto, qe)
                && lto.ActivityCode.ValueSets.Contains(LaboratoryTestOrder_LaboratoryTestsHypertension))
                || patient.MedicationsOrdered.Any(mo => mo.Negation &&
                mo.NegationReason != null && mo.NegationReason.ReasonCode != null &&
                mo.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(mo, qe)
                && mo.ActivityCode.ValueSets.Contains(MedicationOrder_PharmacologicTherapyforHypertension))
                || patient.DiagnosticStudyOrders.Any(dso => dso.Negation &&
                dso.NegationReason != null && dso.NegationReason.ReasonCode != null &&
                dso.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(dso, qe)
                && (dso.ActivityCode.Code == DiagnosticStudyOrder_EKGstudy ||
                dso.ActivityCode.Code == DiagnosticStudyOrder_EKG12ChannelPanel))
                || patient.InterventionOrdersRefusals.Any(io => io.Negation &&
                io.NegationReason != null && io.NegationReason.ReasonCode != null &&
                io.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) && TemporalOps.StartsSameDay(io, qe)
                    && (io.ActivityCode.Code == InterventionOrder_Followup2to3monthsfinding
                        || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider)
                        || io.ActivityCode.Code == InterventionOrder_Followup4to6monthsfinding
                        || io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation)
                        || io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended)
                        || io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations)
                        || io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity)
                        || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption))))
                ).ToList();


            // The five sets can share visits. For example, 145/85 with a prior high reading falls
            // in both the fourth and fifth sets. Union keeps it once, using EncounterRef's default
            // equality, so the exception count cannot exceed the visits left after exclusion.
            var denominatorException = denExpEncounters.Union(denExpWithOutFollowupWithin4WeeksOrder).Union(denExpWithOutLifestyleRecommendationOrder).Union(denExpWithOutFollow1to4Weeks).Union(denExpWithOutFollow1Week).ToList();

            if (denominatorException.Count() > 0)
            {
                // The count is set before removal and covers all five sets combined.
                result.SetDenominatorException((uint)denominatorException.Count());
                foreach (var encounters in denominatorException)
                {
                    // Removing these leaves only visits that are not excluded or excepted for the
                    // numerator helpers, which read the same key.
                    result.Encounters[HypertensionEncounters].Remove(encounters);
                }
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            //A normal BP reading with SBP between 1 and 120 and DBP between 1 and 80.
            var numEncounterWithOrderForIntervention = NUM0010(patient, period, result);

            //A BP between 120 and 129 and less than 80 Recommend Lifestyle Modification then Follow Up in 2-3 Months OR 4-6 Months.
            var numEncounterLifestyleModificationFollowUpHighBP = NUM0020(patient, period, result);

            //A first BP gthan or = 130/80 Recommend Lifestyle Modification then Follow Up within 4 weeks.
            var numEncounterFollowUpWithIn4Weeks = NUM0030(patient, period, result);

            //A sbp between 130 and 139 or dbp between 80 and 89 and EKG or LTO for hypertension then follow up within 2-3or4-6months, or referral
            var numEncounterWithSecondBPReadingGTE130AndSBP139OREqual90And99Hypertensive = NUM0040(patient, period, result);

            //A SBP greater than or equal to 140 or DBp greater than or equal to 90 and EKG or LTO,MO,for hypertension then follow up within 4 weeks, or referral
            var numEncounterWithSecondBPReadingGTE140Hypertensive = NUM0050(patient, period, result);

            // The five numerator rules overlap. For example, 145/85 can meet both the 130-139 or
            // 80-89 rule and the 140/90 rule. Union keeps such a
            // visit once, so the numerator never exceeds the remaining visits.
            var numerator = numEncounterWithOrderForIntervention.Union(numEncounterLifestyleModificationFollowUpHighBP)
                .Union(numEncounterFollowUpWithIn4Weeks)
                .Union(numEncounterWithSecondBPReadingGTE130AndSBP139OREqual90And99Hypertensive)
                .Union(numEncounterWithSecondBPReadingGTE140Hypertensive).ToList();

            if(numerator.Count() > 0)
            {
                // The numerator count is the size of the de-duplicated union, taken before
                // removal.
                result.SetNumerator((uint)numerator.Count());
                foreach (var encounters in numerator)
                {
                    // Whatever stays in the list after this removal is the set of visits that met
                    // no rule.
                    result.Encounters[HypertensionEncounters].Remove(encounters);
                }
            }

        }

        /// <summary>
        /// Returns visits with a non-negated same-day lifestyle, weight, diet, activity or alcohol
        /// order. It checks only the order and does not look at BP readings.
        /// </summary>
        private List<EncounterRef> EncounterWithOrderForInterventionForHypertension(PatientRoot patient, LogicResult result)
        {
            // !io.Negation is applied to the whole order, so a negated lifestyle order on the same
            // day does not count.
            var encWithOrderForIntevension = result.Encounters[HypertensionEncounters].Where(qe => patient.InterventionOrders.Any(io =>
            TemporalOps.StartsSameDay(io, qe)
            && (io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation)
                || io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended)
                || io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations)
                || io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity)
                || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption))
                    && !io.Negation
            )).ToList();

            return encWithOrderForIntevension;
        }

        /// <summary>
        /// Returns visits with a same-day referral order that is not negated but still carries a
        /// NegationReason whose reason code is the elevated-BP finding. A referral with no
        /// NegationReason fails the io.NegationReason != null test.
        /// </summary>
        private List<EncounterRef> EncounterReferralAlternateProviderHighBPReading(PatientRoot patient, LogicResult result)
        {
            var encReferralAlternateProvider = result.Encounters[HypertensionEncounters].Where(qe => patient.InterventionOrders.Any(io =>
            TemporalOps.StartsSameDay(io, qe)
            && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider)
                    && !io.Negation && io.NegationReason != null
                    && io.NegationReason.ReasonCode.ValueSets.Contains(Reason_FindingofElevatedBloodPressureorHypertension)
            )).ToList();

            return encReferralAlternateProvider;
        }

        /// <summary>
        /// First-reading band: the latest readings during the visit are 130 or higher systolic, or
        /// 80 or higher diastolic, and the visit has no high reading in the year before it.
        /// </summary>
        private List<EncounterRef> EncounterWithFirstHypertensiveReadingSBPGreaterthanorEqualto130ORDBPGreaterthanorEqualto80(PatientRoot patient, LogicResult result)
        {
            // Computed once before the filter, so the look-back query runs once per call rather
            // than once per encounter.
            var encWithHighBPReadingWithInYearPrior = EncounterWithHighBPReadingWithInYearPrior(patient, result);

            var encountersWithFirstIndicationThatPatientHasHypertension = result.Encounters[HypertensionEncounters].Where(qe =>
            {
                // Visits that already have a prior high reading are left to the two second-reading
                // helpers. This keeps a visit from being both a first and a second reading.
                if (encWithHighBPReadingWithInYearPrior.Contains(qe))
                {
                    return false;
                }

                // OrderBy on EffectiveTime.Low followed by LastOrDefault picks the latest systolic
                // reading inside the visit, or null if there is none. Systolic and diastolic are
                // picked separately, so they may come from different exam records.
                var systolic = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP)
                    .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                var diastolic = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP)
                    .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

                if (systolic != null && systolic.Result?.Value != null && diastolic != null && diastolic.Result?.Value != null && !diastolic.Result.IsTypeST && !systolic.Result.IsTypeST && (systolic != null && systolic.Result.Value.ToDouble() >= 130 || diastolic != null && diastolic.Result.Value.ToDouble() >= 80))
                {
                    return true;
                }
                return false;
            });

            return encountersWithFirstIndicationThatPatientHasHypertension.ToList();
        }

        /// <summary>
        /// Second-reading band at 140/90: the latest readings during the visit are 140 or higher
        /// systolic, or 90 or higher diastolic, and a high reading started in the year before the
        /// visit.
        /// </summary>
        private List<EncounterRef> EncounterwithSecondHypertensiveReadingSBPGreaterthanorEqualto140ORDBPGreaterthanorEqualto90(PatientRoot patient, LogicResult result)
        {
            // Look-back list computed once; used only after the threshold test passes.
            var encWithHighBPReadingWithInYearPrior = EncounterWithHighBPReadingWithInYearPrior(patient, result);

            var encountersWithFirstIndicationThatPatientHasHypertension = result.Encounters[HypertensionEncounters].Where(qe =>
            {
                var systolic = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP)
                    .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                var diastolic = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP)
                    .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

                // Same presence and IsTypeST guards as the first-reading helper, but with the
                // 140/90 thresholds joined by "or". For example, 138/92 passes on the diastolic
                // side.
                if (systolic != null && systolic.Result?.Value != null && diastolic != null && diastolic.Result?.Value != null && !diastolic.Result.IsTypeST && !systolic.Result.IsTypeST && (systolic != null && systolic.Result.Value.ToDouble() >= 140 || diastolic != null && diastolic.Result.Value.ToDouble() >= 90))
                {
                    // Meeting the threshold is not enough; a prior high reading is also needed.
                    // Example: 150/85 now, with 142/88 inside the one-year look-back, qualifies
                    // here. With no earlier high reading, 150/85 falls to the first-reading helper
                    // instead.
                    return encWithHighBPReadingWithInYearPrior.Contains(qe);
                }

                return false;
            });

            return encountersWithFirstIndicationThatPatientHasHypertension.ToList();
        }

        /// <summary>
        /// Second-reading band at 130-139 or 80-89, again requiring a high reading in the year
        /// before the visit.
        /// </summary>
        private List<EncounterRef> EncounterwithSecondHypertensiveReadingSBP130to139ORDBP80to89(PatientRoot patient, LogicResult result)
        {
            var encWithHighBPReadingWithInYearPrior = EncounterWithHighBPReadingWithInYearPrior(patient, result);

            var encountersWithFirstIndicationThatPatientHasHypertension = result.Encounters[HypertensionEncounters].Where(qe =>
            {
                var systolic = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP)
                    .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                var diastolic = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP)
                    .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

                // Both ranges are half-open: systolic from 130 up to but not including 140, or
                // diastolic from 80 up to but not including 90. Example: 140/85 still matches
                // through the diastolic side, while 140/92 does not match here.
                if (systolic != null && systolic.Result?.Value != null && diastolic != null && diastolic.Result?.Value != null && !diastolic.Result.IsTypeST && !systolic.Result.IsTypeST &&
                    (systolic != null && systolic.Result.Value.ToDouble() >= 130 && systolic != null && systolic.Result.Value.ToDouble() < 140 ||
                    diastolic != null && diastolic.Result.Value.ToDouble() >= 80 && diastolic != null && diastolic.Result.Value.ToDouble() < 90))
                {
                    // A visit in this range with no prior high reading does not match here. The
                    // first-reading helper takes it instead, since that rule starts at 130/80.
                    return encWithHighBPReadingWithInYearPrior.Contains(qe);
                }
                return false;
            });
            return encountersWithFirstIndicationThatPatientHasHypertension.ToList();
        }

        /// <summary>
        /// Elevated band: systolic 120 through 129 and diastolic under 80. No prior-reading check
        /// is made, and both conditions must hold together.
        /// </summary>
        private List<EncounterRef> EncounterWithElevatedBPReadingSBP120to129AndDBPlessthan80(PatientRoot patient, LogicResult result)
        {
            var encountersWithFirstIndicationThatPatientHasHypertension = result.Encounters[HypertensionEncounters].Where(qe =>
            {
                var systolic = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP)
                    .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                var diastolic = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP)
                    .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

                // The systolic bound is "<= 129" on a double, so a value such as 129.5 is outside
                // this band. Because diastolic must be under 80, 125/80 also falls out of this
                // band and into the first-reading test.
                if (systolic != null && systolic.Result?.Value != null && diastolic != null && diastolic.Result?.Value != null && !diastolic.Result.IsTypeST && !systolic.Result.IsTypeST && systolic != null
                    && systolic.Result.Value.ToDouble() >= 120 && systolic != null && systolic.Result.Value.ToDouble() <= 129 && diastolic != null && diastolic.Result.Value.ToDouble() < 80)
                {
                    return true;
                }

                return false;
            });
            return encountersWithFirstIndicationThatPatientHasHypertension.ToList();
        }

        /// <summary>
        /// Returns visits whose latest in-visit readings are both positive and reach 140 systolic
        /// or 90 diastolic. It uses the same reading choice as the other in-visit helpers.
        /// </summary>
        private List<EncounterRef> EncounterWithHighBPReading(PatientRoot patient, LogicResult result)
        {
            var encountersWithFirstIndicationThatPatientHasHypertension = result.Encounters[HypertensionEncounters].Where(qe =>
            {
                var systolic = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP)
                    .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                var diastolic = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP)
                    .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

                // The positive-value guard stops zero readings from being treated as valid before
                // the 140/90 test.
                if (systolic != null && systolic.Result?.Value != null && diastolic != null && diastolic.Result?.Value != null && !diastolic.Result.IsTypeST && !systolic.Result.IsTypeST && systolic != null && systolic.Result.Value.ToDouble() > 0 && diastolic != null && diastolic.Result.Value.ToDouble() > 0)
                {
                    if ((systolic != null && systolic.Result.Value.ToDouble() >= 140 || diastolic != null && diastolic.Result.Value.ToDouble() >= 90))
                    {
                        return true;
                    }
                }

                return false;
            });
            return encountersWithFirstIndicationThatPatientHasHypertension.ToList();
        }

        /// <summary>
        /// Marks visits that have an earlier high reading in the look-back window. The three
        /// hypertensive-band helpers use this list to split first readings from second readings.
        /// </summary>
        private List<EncounterRef> EncounterWithHighBPReadingWithInYearPrior(PatientRoot patient, LogicResult result)
        {
            var encountersWithFirstIndicationThatPatientHasHypertension = result.Encounters[HypertensionEncounters].Where(qe =>
            {
                // Readings are chosen by TemporalOps.StartsBeforeStart against the visit, with a
                // 1-year offset on the high bound, rather than During. The latest reading in that
                // window is the one tested. An older high reading followed by a later normal one
                // in the same window does not mark the visit.
                var systolic = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.StartsBeforeStart(pep, qe, TemporalUnit.Year, TemporalBound.High, 1, true) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP)
                    .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                var diastolic = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.StartsBeforeStart(pep, qe, TemporalUnit.Year, TemporalBound.High, 1, true) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP)
                    .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

                // Both values must be present and greater than zero, then either 140 or more
                // systolic or 90 or more diastolic marks the visit. For example, a prior 120/95
                // counts.
                if (systolic != null && systolic.Result?.Value != null && diastolic != null && diastolic.Result?.Value != null && systolic != null && systolic.Result.Value.ToDouble() > 0 && diastolic != null && diastolic.Result.Value.ToDouble() > 0)
                {
                    if ((systolic != null && systolic.Result.Value.ToDouble() >= 140 || diastolic != null && diastolic.Result.Value.ToDouble() >= 90))
                    {
                        return true;
                    }
                }
                return false;
            });

            return encountersWithFirstIndicationThatPatientHasHypertension.ToList();
        }


        /// <summary>
        /// Normal-band rule. Any visit whose latest readings are under 120/80, with both at least
        /// 1, meets the numerator without any order being required.
        /// </summary>
        private List<EncounterRef> NUM0010(PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            //A normal BP reading with SBP between 1 and 120 and DBP between 1 and 80.
            var encountersWithFirstIndication = result.Encounters[HypertensionEncounters].Where(qe =>
            {
                // Unlike the other helpers, readings with a null Result are filtered out before
                // the latest is chosen. An earlier reading with a result can therefore still be
                // used when the newest one has none.
                var systolic = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP && pep.Result != null)
                    .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();
                var diastolic = patient.PhysicalExamsPerformed.Where(pep => TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP && pep.Result != null)
                    .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

                // The lower bound of 1 keeps zero or missing values out of the normal group. The
                // upper bounds are exclusive, so 120/80 does not count as normal.
                if (systolic?.Result.Value != null && systolic != null && systolic.Result.Value.ToDouble() >= 1 && systolic != null && systolic.Result.Value.ToDouble() < 120)
                {
                    // Diastolic is checked only after systolic passes. For example, 110/85 fails
                    // here and 118/79 passes.
                    if (diastolic?.Result.Value != null && (diastolic != null && diastolic.Result.Value.ToDouble() >= 1 && diastolic != null && diastolic.Result.Value.ToDouble() < 80))
                    {
                        return true;
                    }
                }

                return false;
            }).ToList();

            return encountersWithFirstIndication;
        }

        /// <summary>
        /// Elevated-band numerator rule, applied to the visits that are still in the list.
        /// </summary>
        private List<EncounterRef> NUM0020(PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            //A BP between 120 and 129 and less than 80 Recommend Lifestyle Modification then Follow Up in 2-3 Months OR 4-6 Months.
            var encountersWithFirstIndication = EncounterWithElevatedBPReadingSBP120to129AndDBPlessthan80(patient, result);

            // "&&" binds tighter than "||", so a visit passes either with a same-day 2-3 or 4-6
            // month follow-up together with a same-day lifestyle-type order, or with a same-day
            // elevated-BP referral alone. A follow-up without a lifestyle-type order fails unless
            // the referral is present.
            var nevWithOrderForHypertension = encountersWithFirstIndication.Where(qe => patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe)
                        && (io.ActivityCode.Code == InterventionOrder_Followup2to3monthsfinding || io.ActivityCode.Code == InterventionOrder_Followup4to6monthsfinding))
                        && patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe)
                        && (io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation)
                            || io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended)
                            || io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations)
                            || io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity)
                            || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption)))
                        || patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe)
                            && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider)
                            && io.NegationReason != null
                            && io.NegationReason.ReasonCode.ValueSets.Contains(Reason_FindingofElevatedBloodPressureorHypertension))
                        ).ToList();

            return nevWithOrderForHypertension;
        }

        /// <summary>
        /// First-reading numerator rule, using the same structure as NUM0020 but with the follow-up
        /// within 4 weeks.
        /// </summary>
        private List<EncounterRef> NUM0030(PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            //A first BP gthan or = 130/80 Recommend Lifestyle Modification then Follow Up within 4 weeks.
            var encountersWithFirstIndication = EncounterWithFirstHypertensiveReadingSBPGreaterthanorEqualto130ORDBPGreaterthanorEqualto80(patient, result);

            // A visit passes with a follow-up within 4 weeks plus a lifestyle-type order on the
            // same day, or with the elevated-BP referral by itself. Negation on these orders is
            // not checked here.
            var nevWithOrderForHypertension = encountersWithFirstIndication.Where(qe => patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe)
                        && io.ActivityCode.ValueSets.Contains(InterventionOrder_FollowUpWithin4Weeks))
                        && patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe)
                        && (io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation)
                            || io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended)
                            || io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations)
                            || io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity)
                            || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption)))
                        || patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe)
                            && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider)
                            && io.NegationReason != null
                            && io.NegationReason.ReasonCode.ValueSets.Contains(Reason_FindingofElevatedBloodPressureorHypertension))
                        ).ToList();

            return nevWithOrderForHypertension;
        }

        /// <summary>
        /// Numerator rule for a second reading in the 130-139 or 80-89 band.
        /// </summary>
        private List<EncounterRef> NUM0040(PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            //A sbp between 130 and 139 or dbp between 80 and 89 and EKG or LTO for hypertension then follow up within 2-3or4-6months, or referral
            var encountersWithFirstIndication = EncounterwithSecondHypertensiveReadingSBP130to139ORDBP80to89(patient, result);
            // The first branch needs three same-day items at once: a 2-3 or 4-6 month follow-up,
            // an EKG or hypertension lab order, and a lifestyle-type order. Missing any one of
            // them leaves only the referral branch to satisfy the rule.
            var numWithFollowUpOrder = encountersWithFirstIndication.Where(qe => patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe)
                    && (io.ActivityCode.Code == InterventionOrder_Followup2to3monthsfinding
                        || io.ActivityCode.Code == InterventionOrder_Followup4to6monthsfinding))
                    && (patient.DiagnosticStudyOrders.Any(dso => TemporalOps.StartsSameDay(dso, qe)
                        && (dso.ActivityCode.Code == DiagnosticStudyOrder_EKGstudy
                            || dso.ActivityCode.Code == DiagnosticStudyOrder_EKG12ChannelPanel))
                        || patient.LaboratoryTestOrders.Any(lto => TemporalOps.StartsSameDay(lto, qe)
                            && lto.ActivityCode.ValueSets.Contains(LaboratoryTestOrder_LaboratoryTestsHypertension)))
                    && patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe)
                        && (io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation)
                            || io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended)
                            || io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations)
                            || io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity)
                            || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption)))
                    || patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe)
                        && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider)
                        && io.NegationReason != null
                        && io.NegationReason.ReasonCode.ValueSets.Contains(Reason_FindingofElevatedBloodPressureorHypertension))
                    ).ToList();

            return numWithFollowUpOrder;
        }

        /// <summary>
        /// Numerator rule for a second reading at 140/90 or higher; it asks the most of any rule.
        /// </summary>
        private List<EncounterRef> NUM0050(PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            //A SBP greater than or equal to 140 or DBp greater than or equal to 90 and EKG or LTO,MO,for hypertension then follow up within 4 weeks, or referral
            var encountersWithFirstIndication = EncounterwithSecondHypertensiveReadingSBPGreaterthanorEqualto140ORDBPGreaterthanorEqualto90(patient, result);

            // The grouping is: follow-up within 4 weeks, and (EKG or lab) together with a
            // hypertension medication, and a lifestyle-type order. Otherwise the same-day
            // elevated-BP referral alone is enough. An EKG and a follow-up without a medication
            // order fail the first branch.
            var numWithOrderForIntervention = encountersWithFirstIndication.Where(qe => patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe)
                        && io.ActivityCode.ValueSets.Contains(InterventionOrder_FollowUpWithin4Weeks))
                        && ((patient.DiagnosticStudyOrders.Any(dso => TemporalOps.StartsSameDay(dso, qe)
                            && (dso.ActivityCode.Code == DiagnosticStudyOrder_EKGstudy
                                || dso.ActivityCode.Code == DiagnosticStudyOrder_EKG12ChannelPanel))
                            || patient.LaboratoryTestOrders.Any(lto => TemporalOps.StartsSameDay(lto, qe)
                                && lto.ActivityCode.ValueSets.Contains(LaboratoryTestOrder_LaboratoryTestsHypertension)))
                            && patient.MedicationsOrdered.Any(lto => TemporalOps.StartsSameDay(lto, qe)
                                && lto.ActivityCode.ValueSets.Contains(MedicationOrder_PharmacologicTherapyforHypertension)))
                        && patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe)
                            && (io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation)
                                || io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended)
                                || io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations)
                                || io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity)
                                || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption)))
                        || patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, qe)
                            && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider)
                            && io.NegationReason != null
                            && io.NegationReason.ReasonCode.ValueSets.Contains(Reason_FindingofElevatedBloodPressureorHypertension))
                        ).ToList();

            return numWithOrderForIntervention;
        }
    }
}
