/*
 * Evaluates one population of a blood-pressure measure for a single patient, and counts encounters
 * rather than patients. PatientPopulation picks the patient's encounters in the screening value
 * set during the measurement period. It stores them in the LogicResult under the
 * HypertensionEncounters key and sets the population count. DenominatorExclusion,
 * DenominatorException and Numerator each read that shared list, count the encounters they match
 * and remove them, so any stage that runs later sees only what earlier stages left. The exception
 * and numerator checks sort each encounter into a blood-pressure band, using its latest readings
 * and any high reading within the prior year. Same-day orders, or declined orders, then decide
 * whether it counts.
 */
namespace Cqm.Measures.EP;

using System.Collections.Generic;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

/// <summary>
/// The class keeps no instance state between stages. Everything passed from one stage to the next
/// lives in result.Encounters under HypertensionEncounters: PatientPopulation fills that list and
/// the other stages shrink it.
/// </summary>
public class CMS22v10Population1Evaluator : LogicEvaluator
{
    /// <summary>
    /// Constants used with ValueSets.Contains are value-set identifiers. The EKG, follow-up-months,
    /// systolic and diastolic constants are instead compared directly against ActivityCode.Code, so
    /// the two kinds cannot be swapped.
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
    /// Dictionary key for the shared encounter list in result.Encounters. Every stage reads and
    /// removes entries under this same key.
    /// </summary>
    private const string HypertensionEncounters = "Hypertension Encounter";

    public CMS22v10Population1Evaluator()
    {
        this.Name = "Population1";
    }

    /// <summary>
    /// Builds the working set of encounters and reports how many there are. The count passed to
    /// SetPatientPopulation is the number of qualifying encounters, so one patient can add several
    /// to the population.
    /// </summary>
    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient,
        MeasurementPeriod period, LogicResult result)
    {
        // Age test against the measurement period, using an 18-year offset at year granularity and
        // the period's low bound. The exact comparison lives in TemporalOps.StartsBeforeStart.
        var isPatient18OrOlderDuringMeasurementPeriet =
            TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 18,
                true);

        // Keeps encounters that fall during the period and whose activity code is in the screening
        // value set. ToList makes a concrete list, which is later stored and edited in place by
        // the other stages.
        var encounterBPPerformed = patient.EncountersPerformed.Where(enc =>
            TemporalOps.During(enc, period) &&
            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncountertoScreenforBloodPressure)).ToList();

        // If the age test fails, or no encounter matches, nothing is stored under the key and no
        // population count is set.
        if (isPatient18OrOlderDuringMeasurementPeriet)
        {
            if (encounterBPPerformed.Count > 0)
            {
                // The stored list is the same object the later stages remove from, so its contents
                // change as evaluation proceeds.
                result.Encounters.Add(HypertensionEncounters, encounterBPPerformed);
                result.SetPatientPopulation((uint) encounterBPPerformed.Count());
            }
        }
    }

    /// <summary>
    /// Removes encounters that fall under a hypertension diagnosis and reports how many were
    /// removed as the exclusion count.
    /// </summary>
    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period,
        LogicResult result)
    {
        // An encounter matches when any diagnosis in the hypertension value set passes
        // StartsBeforeStart against it (minute granularity, zero offset) and also overlaps it.
        // Both tests must hold for the same diagnosis.
        var encounterWithDiagHypertensionDiag = result.Encounters[HypertensionEncounters].Where(ep =>
            patient.Diagnosis.Any(d =>
                d.ActivityCode.ValueSets.Contains(Diagnosis_DiagnosisofHypertension) &&
                TemporalOps.StartsBeforeStart(d, ep, TemporalUnit.Minute, TemporalBound.Low, 0,
                    false) &&
                TemporalOps.Overlaps(d, ep))).ToList();

        if (encounterWithDiagHypertensionDiag.Count > 0)
        {
            // ToList above has already taken a snapshot of the matches, so the removal loop below
            // does not edit a collection that is still being filtered.
            result.SetDenominatorExclusion((uint) encounterWithDiagHypertensionDiag.Count());

            foreach (var enc in encounterWithDiagHypertensionDiag)
            {
                result.Encounters[HypertensionEncounters].Remove(enc);
            }
        }
    }

    /// <summary>
    /// Collects encounters in which the patient declined, or had a reason not to receive, the
    /// expected care, counts them once each, and removes them from the shared list. Each band check
    /// draws from the current shared list, so encounters removed by an earlier stage are not
    /// considered.
    /// </summary>
    public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period,
        LogicResult result)
    {
        // Matches an encounter when a physical exam starting the same day is negated, has a reason
        // in the medical-reason or patient-declined value set, and carries the systolic or
        // diastolic code. The null checks on NegationReason and ReasonCode come before their use,
        // so records without a reason simply fail the test.
        var pregnancyDuring = result.Encounters[HypertensionEncounters].Where(qe =>
            patient.PhysicalExamsPerformed.Any(pep =>
                TemporalOps.StartsSameDay(pep, qe) && pep.Negation && pep.NegationReason != null &&
                pep.NegationReason.ReasonCode != null
                && (pep.NegationReason.ReasonCode.ValueSets.Contains(Reason_MedicalReason) ||
                    pep.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined)) &&
                (pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP ||
                 pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP))).ToList();

        // Encounters in the elevated band (systolic 120 to 129, diastolic below 80) with a
        // same-day refused intervention order whose reason is patient-declined. The order may be
        // any of the follow-up, referral or lifestyle-type orders listed. One such refusal is
        // enough.
        var encWithElBP =
            EncounterWithElevatedBPReadingSBP120to129AndDBPlessthan80(patient, result).Where(qe =>
                patient.InterventionOrdersRefusals.Any(io =>
                    io.Negation && io.NegationReason != null && io.NegationReason.ReasonCode != null &&
                    io.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) &&
                    TemporalOps.StartsSameDay(io, qe) && (io.ActivityCode.Code ==
                                                          InterventionOrder_Followup2to3monthsfinding ||
                                                          io.ActivityCode.ValueSets.Contains(
                                                              InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) ||
                                                          io.ActivityCode.Code ==
                                                          InterventionOrder_Followup4to6monthsfinding ||
                                                          io.ActivityCode.ValueSets.Contains(
                                                              InterventionOrder_LifestyleRecommendation) ||
                                                          io.ActivityCode.ValueSets.Contains(
                                                              InterventionOrder_WeightReductionRecommended) ||
                                                          io.ActivityCode.ValueSets.Contains(
                                                              InterventionOrder_DietaryRecommendations) ||
                                                          io.ActivityCode.ValueSets.Contains(
                                                              InterventionOrder_RecommendationtoIncreasePhysicalActivity) ||
                                                          io.ActivityCode.ValueSets.Contains(
                                                              InterventionOrder_ReferralorCounselingforAlcoholConsumption)))).ToList();

        // Encounters in the first-hypertensive band with a same-day, patient-declined refusal of a
        // referral, a follow-up within four weeks, or any lifestyle-type order. This list uses the
        // four-week follow-up value set instead of the month-range follow-up codes.
        var encWith1Hyp =
            EncounterWithFirstHypertensiveReadingSBPGreaterthanorEqualto130ORDBPGreaterthanorEqualto80(patient,
                result).Where(qe =>
                patient.InterventionOrdersRefusals.Any(io =>
                    io.Negation && io.NegationReason != null && io.NegationReason.ReasonCode != null &&
                    io.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) &&
                    TemporalOps.StartsSameDay(io, qe) &&
                    (io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) ||
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_FollowUpWithin4Weeks) ||
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation) ||
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended) ||
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations) ||
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity) ||
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption)))).ToList();

        // Encounters in the 130 to 139 / 80 to 89 second-reading band are taken when either group
        // holds. One group is a same-day, patient-declined EKG, hypertension laboratory test or
        // hypertension medication order. The other is a declined intervention order from the same
        // list used for the elevated band.
        var encWith2Hyp =
            EncounterwithSecondHypertensiveReadingSBP130to139ORDBP80to89(patient, result).Where(qe =>
            (patient.DiagnosticStudyOrders.Any(dso =>
                 dso.Negation && dso.NegationReason != null && dso.NegationReason.ReasonCode != null &&
                 dso.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) &&
                 TemporalOps.StartsSameDay(dso, qe) && (dso.ActivityCode.Code == DiagnosticStudyOrder_EKGstudy ||
                                                        dso.ActivityCode.Code ==
                                                        DiagnosticStudyOrder_EKG12ChannelPanel)) ||
             patient.LaboratoryTestOrders.Any(lto =>
                 lto.Negation && lto.NegationReason != null && lto.NegationReason.ReasonCode != null &&
                 lto.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) &&
                 TemporalOps.StartsSameDay(lto, qe) &&
                 lto.ActivityCode.ValueSets.Contains(LaboratoryTestOrder_LaboratoryTestsHypertension)) ||
             patient.MedicationsOrdered.Any(mo =>
                 mo.Negation && mo.NegationReason != null && mo.NegationReason.ReasonCode != null &&
                 mo.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) &&
                 TemporalOps.StartsSameDay(mo, qe) &&
                 mo.ActivityCode.ValueSets.Contains(MedicationOrder_PharmacologicTherapyforHypertension))) ||
            (patient.InterventionOrdersRefusals.Any(io =>
                 io.Negation && io.NegationReason != null && io.NegationReason.ReasonCode != null &&
                 io.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) &&
                 TemporalOps.StartsSameDay(io, qe) && (io.ActivityCode.Code ==
                                                       InterventionOrder_Followup2to3monthsfinding ||
                                                       io.ActivityCode.ValueSets.Contains(
                                                           InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) ||
                                                       io.ActivityCode.Code ==
                                                       InterventionOrder_Followup4to6monthsfinding ||
                                                       io.ActivityCode.ValueSets.Contains(
                                                           InterventionOrder_LifestyleRecommendation) ||
                                                       io.ActivityCode.ValueSets.Contains(
                                                           InterventionOrder_WeightReductionRecommended) ||
                                                       io.ActivityCode.ValueSets.Contains(
                                                           InterventionOrder_DietaryRecommendations) ||
                                                       io.ActivityCode.ValueSets.Contains(
                                                           InterventionOrder_RecommendationtoIncreasePhysicalActivity) ||
                                                       io.ActivityCode.ValueSets.Contains(
                                                           InterventionOrder_ReferralorCounselingforAlcoholConsumption))))).ToList();

        // Same two groups of declined orders as the previous check, applied to encounters whose
        // latest readings reach 140 systolic or 90 diastolic and that have a high reading within
        // the prior year.
        var encWith3Hyp =
            EncounterwithSecondHypertensiveReadingSBPGreaterthanorEqualto140ORDBPGreaterthanorEqualto90(patient,
                result).Where(qe =>
            (patient.DiagnosticStudyOrders.Any(dso =>
                 dso.Negation && dso.NegationReason != null && dso.NegationReason.ReasonCode != null &&
                 dso.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) &&
                 TemporalOps.StartsSameDay(dso, qe) && (dso.ActivityCode.Code == DiagnosticStudyOrder_EKGstudy ||
                                                        dso.ActivityCode.Code ==
                                                        DiagnosticStudyOrder_EKG12ChannelPanel)) ||
             patient.LaboratoryTestOrders.Any(lto =>
                 lto.Negation && lto.NegationReason != null && lto.NegationReason.ReasonCode != null &&
                 lto.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) &&
                 TemporalOps.StartsSameDay(lto, qe) &&
                 lto.ActivityCode.ValueSets.Contains(LaboratoryTestOrder_LaboratoryTestsHypertension)) ||
             patient.MedicationsOrdered.Any(mo =>
                 mo.Negation && mo.NegationReason != null && mo.NegationReason.ReasonCode != null &&
                 mo.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) &&
                 TemporalOps.StartsSameDay(mo, qe) &&
                 mo.ActivityCode.ValueSets.Contains(MedicationOrder_PharmacologicTherapyforHypertension))) ||
            (patient.InterventionOrdersRefusals.Any(io =>
                 io.Negation && io.NegationReason != null && io.NegationReason.ReasonCode != null &&
                 io.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientDeclined) &&
                 TemporalOps.StartsSameDay(io, qe) && (io.ActivityCode.Code ==
                                                       InterventionOrder_Followup2to3monthsfinding ||
                                                       io.ActivityCode.ValueSets.Contains(
                                                           InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) ||
                                                       io.ActivityCode.Code ==
                                                       InterventionOrder_Followup4to6monthsfinding ||
                                                       io.ActivityCode.ValueSets.Contains(
                                                           InterventionOrder_LifestyleRecommendation) ||
                                                       io.ActivityCode.ValueSets.Contains(
                                                           InterventionOrder_WeightReductionRecommended) ||
                                                       io.ActivityCode.ValueSets.Contains(
                                                           InterventionOrder_DietaryRecommendations) ||
                                                       io.ActivityCode.ValueSets.Contains(
                                                           InterventionOrder_RecommendationtoIncreasePhysicalActivity) ||
                                                       io.ActivityCode.ValueSets.Contains(
                                                           InterventionOrder_ReferralorCounselingforAlcoholConsumption))))).ToList();

        // All five lists come from the same shared list, so an encounter matched by several checks
        // is one item, and Union keeps a single copy. For example, one encounter matched by both
        // the declined-exam test and the elevated-band test is counted as one exception, not two.
        var encExc = pregnancyDuring.Union(encWithElBP).Union(encWith1Hyp).Union(encWith2Hyp).Union(encWith3Hyp)
            .ToList();

        if (encExc.Count() > 0)
        {
            result.SetDenominatorException((uint) encExc.Count());

            // Runs over the unioned snapshot, so removing from the shared list does not disturb
            // the iteration.
            foreach (var enc in encExc)
            {
                result.Encounters[HypertensionEncounters].Remove(enc);
            }
        }
    }

    /// <summary>
    /// Counts encounters that received the care expected for their blood-pressure band, then
    /// removes them from the shared list. All five band checks run against the list as it stands
    /// before any removal here, and their results are unioned so an encounter is counted once.
    /// </summary>
    public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period,
        LogicResult result)
    {
        var enc1Num = NUM0010(patient, period, result);

        var enc2Num = NUM0020(patient, period, result);

        var enc3Num = NUM0030(patient, period, result);

        var enc4Num = NUM0040(patient, period, result);

        var enc5Num = NUM0050(patient, period, result);

        // Union removes encounters found by more than one band check before counting.
        var encNum = enc1Num.Union(enc2Num).Union(enc3Num).Union(enc4Num).Union(enc5Num).ToList();

        if (encNum.Count() > 0)
        {
            result.SetNumerator((uint) encNum.Count());
            // Removal happens only after the count has been taken from the unioned snapshot.
            foreach (var enc in encNum)
            {
                result.Encounters[HypertensionEncounters].Remove(enc);
            }
        }
    }

    private List<EncounterRef> EncounterWithOrderForInterventionForHypertension(PatientRoot patient,
        LogicResult result)
    {
        var encWithInterventionOrderforHypertension =
            result.Encounters[HypertensionEncounters].Where(qe =>
                patient.InterventionOrders.Any(io =>
                    TemporalOps.StartsSameDay(io, qe) &&
                    (io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation) ||
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended) ||
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations) ||
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity) ||
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption)) &&
                    !io.Negation)).ToList();
        return encWithInterventionOrderforHypertension;
    }

    private List<EncounterRef> EncounterReferralAlternateProviderHighBPReading(PatientRoot patient, LogicResult result)
    {
        var encReferralAlternateProviderforHypertension = result.Encounters[HypertensionEncounters].Where(qe =>
            patient.InterventionOrders.Any(io =>
                TemporalOps.StartsSameDay(io, qe) &&
                io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) &&
                !io.Negation &&
                io.NegationReason != null &&
                io.NegationReason.ReasonCode.ValueSets.Contains(Reason_FindingofElevatedBloodPressureorHypertension))).ToList();
        return encReferralAlternateProviderforHypertension;
    }

    /// <summary>
    /// Returns encounters whose latest in-encounter readings reach 130 systolic or 80 diastolic,
    /// provided the encounter has no high reading within the prior year. Encounters that do have
    /// such a prior reading are handled by the two second-reading methods instead.
    /// </summary>
    private List<EncounterRef> EncounterWithFirstHypertensiveReadingSBPGreaterthanorEqualto130ORDBPGreaterthanorEqualto80(
        PatientRoot patient, LogicResult result)
    {
        // Computed once, before the filter runs, from the same shared list. The Contains test
        // below therefore compares the encounter objects themselves.
        var encWithHighBPReadingWithInYearPrior = EncounterWithHighBPReadingWithInYearPrior(patient, result);

        var encWithFirstHyp = result.Encounters[HypertensionEncounters].Where(qe =>
        {
            // For example, a 135/85 encounter with a prior-year 145/92 reading is rejected here
            // and is picked up by the 130 to 139 second-reading method instead.
            if (encWithHighBPReadingWithInYearPrior.Contains(qe))
            {
                return false;
            }

            // Picks the latest systolic exam inside the encounter. OrderBy is stable, so when two
            // exams share a start time, the one listed later in PhysicalExamsPerformed wins.
            var diastolSysBP = patient.PhysicalExamsPerformed.Where(pep =>
                TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

            var diastolDiaBP = patient.PhysicalExamsPerformed.Where(pep =>
                TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

            // Both readings must have a value and neither result may be flagged IsTypeST; if
            // either is missing, the encounter is not in this band.
            if (diastolSysBP != null && diastolSysBP.Result?.Value != null && diastolDiaBP != null && diastolDiaBP.Result?.Value != null && !diastolDiaBP.Result.IsTypeST &&
                !diastolSysBP.Result.IsTypeST)
            {
                // Either threshold alone is enough: 128/82 and 131/70 both qualify, while 128/78
                // falls through and returns false.
                if ((diastolSysBP != null && diastolSysBP.Result.Value.ToDouble() >= 130) ||
                    (diastolDiaBP != null && diastolDiaBP.Result.Value.ToDouble() >= 80))
                {
                    {
                        return true;
                    }
                }
                else if (
                    (diastolSysBP != null && diastolSysBP.Result.Value.ToDouble() < 130) &&
                    (diastolDiaBP != null && diastolDiaBP.Result.Value.ToDouble() < 80))
                {
                    return false;
                }
            }

            return false;
        }).ToList();
        return encWithFirstHyp;
    }

    /// <summary>
    /// Returns encounters whose latest in-encounter readings reach 140 systolic or 90 diastolic,
    /// and only when there is also a high reading within the prior year.
    /// </summary>
    private List<EncounterRef> EncounterwithSecondHypertensiveReadingSBPGreaterthanorEqualto140ORDBPGreaterthanorEqualto90(
        PatientRoot patient, LogicResult result)
    {
        var encWithHighBPReadingWithInYearPrior = EncounterWithHighBPReadingWithInYearPrior(patient, result);

        var encwithSecHyp = result.Encounters[HypertensionEncounters].Where(qe =>
        {
            // 2NR: [140, +inf)
            var diastolSysBP = patient.PhysicalExamsPerformed.Where(pep =>
                TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

            var diastolDiaBP = patient.PhysicalExamsPerformed.Where(pep =>
                TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

            // 2NR: [140, +inf)
            if (diastolSysBP != null && diastolSysBP.Result?.Value != null && diastolDiaBP != null &&
                diastolDiaBP.Result?.Value != null && !diastolDiaBP.Result.IsTypeST && !diastolSysBP.Result.IsTypeST)
            {
                if ((diastolSysBP != null && diastolSysBP.Result.Value.ToDouble() >= 140) ||
                    (diastolDiaBP != null && diastolDiaBP.Result.Value.ToDouble() >= 90))
                {
                    {
                        // For example, 150/85 qualifies only if
                        // EncounterWithHighBPReadingWithInYearPrior also returned this encounter.
                        // Without that prior reading, the same encounter lands in the
                        // first-hypertensive band.
                        return encWithHighBPReadingWithInYearPrior.Contains(qe);
                    }
                }
            }

            return false;
        }).ToList();
        return encwithSecHyp;
    }

    /// <summary>
    /// Returns encounters in the 130 to 139 / 80 to 89 band that also have a high reading within
    /// the prior year. Readings reaching 140 or 90 belong to the ≥140 method instead.
    /// </summary>
    private List<EncounterRef> EncounterwithSecondHypertensiveReadingSBP130to139ORDBP80to89(PatientRoot patient,
        LogicResult result)
    {
        var encWithHighBPReadingWithInYearPrior = EncounterWithHighBPReadingWithInYearPrior(patient, result);

        var encwithSecHyp = result.Encounters[HypertensionEncounters].Where(qe =>
        {
            // 4NR: [130,140), [80,90)
            var diastolSysBP = patient.PhysicalExamsPerformed.Where(pep =>
                TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

            var diastolDiaBP = patient.PhysicalExamsPerformed.Where(pep =>
                TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();


            // 4NR: [130,140), [80,90)
            if (diastolSysBP != null && diastolSysBP.Result?.Value != null && diastolDiaBP != null &&
                diastolDiaBP.Result?.Value != null && !diastolDiaBP.Result.IsTypeST && !diastolSysBP.Result.IsTypeST)
            {
                // Either range is enough, as long as neither reading reaches 140 systolic or 90
                // diastolic. So 135/85, 135/75 and 125/85 qualify but 135/95 does not.
                if ((diastolSysBP != null && diastolSysBP.Result.Value.ToDouble() >= 130 &&
                     diastolSysBP != null && diastolSysBP.Result.Value.ToDouble() < 140) ||
                    (diastolDiaBP != null && diastolDiaBP.Result.Value.ToDouble() >= 80 &&
                     diastolDiaBP != null && diastolDiaBP.Result.Value.ToDouble() < 90))
                {
                    if (
                        (diastolSysBP.Result.Value.ToDouble() < 140 &&
                         diastolDiaBP.Result.Value.ToDouble() < 90))
                    {
                        {
                            // The prior-year high reading is required here too. For example,
                            // 135/85 with no such reading is counted as a first-hypertensive
                            // encounter instead.
                            return encWithHighBPReadingWithInYearPrior.Contains(qe);
                        }
                    }
                }
            }

            return false;
        }).ToList();
        return encwithSecHyp;
    }

    /// <summary>
    /// Returns encounters whose latest systolic is 120 through 129 and latest diastolic is below
    /// 80. Unlike the hypertensive bands, it does not look at readings from the prior year.
    /// </summary>
    private List<EncounterRef> EncounterWithElevatedBPReadingSBP120to129AndDBPlessthan80(PatientRoot patient,
        LogicResult result)
    {
        var encWit1Hyp = result.Encounters[HypertensionEncounters].Where(qe =>
        {
            // 4NR: [120,129], (-inf, 80)
            var diastolSysBP = patient.PhysicalExamsPerformed.Where(pep =>
                TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

            var diastolDiaBP = patient.PhysicalExamsPerformed.Where(pep =>
                TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

            if (diastolSysBP != null && diastolSysBP.Result?.Value != null && diastolDiaBP != null &&
                diastolDiaBP.Result?.Value != null && !diastolDiaBP.Result.IsTypeST && !diastolSysBP.Result.IsTypeST)
            {
                // Values are compared as doubles, so the upper systolic bound is inclusive only up
                // to exactly 129. For example, 129/78 qualifies, but 129.5/78 matches neither this
                // band nor the 130 threshold.
                if (diastolSysBP != null && diastolSysBP.Result.Value.ToDouble() >= 120 && diastolSysBP != null &&
                    diastolSysBP.Result.Value.ToDouble() <= 129 && diastolDiaBP != null &&
                    diastolDiaBP.Result.Value.ToDouble() < 80)
                {
                    return true;
                }
            }

            return false;
        }).ToList();
        return encWit1Hyp;
    }

    private List<EncounterRef> EncounterWithHighBPReading(PatientRoot patient, LogicResult result)
    {
        var encWith1Hyp = result.Encounters[HypertensionEncounters].Where(qe =>
        {
            var diastolSysBP = patient.PhysicalExamsPerformed.Where(pep =>
                    TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP)
                .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

            var diastolDiaBP = patient.PhysicalExamsPerformed.Where(pep =>
                    TemporalOps.During(pep, qe) && pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP)
                .OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

            if (diastolSysBP != null && diastolSysBP.Result?.Value != null && diastolDiaBP != null &&
                diastolDiaBP.Result?.Value != null && !diastolDiaBP.Result.IsTypeST && !diastolSysBP.Result.IsTypeST)
            {
                if (diastolSysBP != null && diastolSysBP.Result.Value.ToDouble() > 0 && diastolDiaBP != null &&
                    diastolDiaBP.Result.Value.ToDouble() > 0)
                {
                    if ((diastolSysBP != null && diastolSysBP.Result.Value.ToDouble() >= 140) ||
                        (diastolDiaBP != null && diastolDiaBP.Result.Value.ToDouble() >= 90))
                    {
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }).ToList();
        return encWith1Hyp;
    }

    /// <summary>
    /// Returns encounters that have a high systolic or diastolic reading in the year before them.
    /// This list is what separates first from second hypertensive readings.
    /// </summary>
    private List<EncounterRef> EncounterWithHighBPReadingWithInYearPrior(PatientRoot patient, LogicResult result)
    {
        var encWith1Hyp = result.Encounters[HypertensionEncounters].Where(qe =>
        {
            // Uses exams that StartsBeforeStart accepts against the encounter, with a one-year
            // offset at year granularity and the encounter's high bound. Of those, the latest by
            // start time is used.
            var diastolSysBP = patient.PhysicalExamsPerformed.Where(pep =>
                TemporalOps.StartsBeforeStart(pep, qe, TemporalUnit.Year, TemporalBound.High, 1, true) &&
                pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

            var diastolDiaBP = patient.PhysicalExamsPerformed.Where(pep =>
                TemporalOps.StartsBeforeStart(pep, qe, TemporalUnit.Year, TemporalBound.High, 1, true) &&
                pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

            // Unlike the in-encounter checks, this one does not test IsTypeST; it needs only both
            // values to be present.
            if (diastolSysBP != null && diastolSysBP.Result?.Value != null && diastolDiaBP != null &&
                diastolDiaBP.Result?.Value != null)
            {
                // Both values must be above zero before either threshold is tested. For example, a
                // prior 145/85 qualifies, while 0/95 does not.
                if (diastolSysBP != null && diastolSysBP.Result.Value.ToDouble() > 0 && diastolDiaBP != null &&
                    diastolDiaBP.Result.Value.ToDouble() > 0)

                    if ((diastolSysBP != null && diastolSysBP.Result.Value.ToDouble() >= 140) ||
                        (diastolDiaBP != null && diastolDiaBP.Result.Value.ToDouble() >= 90))
                    {
                        {
                            return true;
                        }
                    }
            }

            return false;
        }).ToList();
        return encWith1Hyp;
    }

    /// <summary>
    /// Returns encounters whose latest readings are in the normal range. It does not look at the
    /// prior year or require any order.
    /// </summary>
    private List<EncounterRef> NUM0010(PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        var num0010 = result.Encounters[HypertensionEncounters].Where(qe =>
        {
            // The filter keeps only exams that have a Result. The checks below can then test just
            // the exam and its Value.
            var diastolSysBP = patient.PhysicalExamsPerformed.Where(pep =>
                TemporalOps.During(pep, qe) &&
                pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBP &&
                pep.Result != null).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

            var diastolDiaBP = patient.PhysicalExamsPerformed.Where(pep =>
                TemporalOps.During(pep, qe) &&
                pep.ActivityCode.Code == PhysicalExamPerformed_DiastolicBP &&
                pep.Result != null).OrderBy(o => o.EffectiveTime.Low).LastOrDefault();

            // A normal reading is systolic at least 1 and below 120, and diastolic at least 1 and
            // below 80. For example, 119/79 counts, 120/79 does not, and 0/70 does not.
            if (diastolSysBP?.Result.Value != null && diastolSysBP != null &&
                diastolSysBP.Result.Value.ToDouble() >= 1 && diastolSysBP != null &&
                diastolSysBP.Result.Value.ToDouble() < 120 && diastolDiaBP?.Result.Value != null)
            {
                if ((diastolDiaBP != null && diastolDiaBP.Result.Value.ToDouble() >= 1 &&
                     diastolDiaBP != null && diastolDiaBP.Result.Value.ToDouble() < 80))
                {
                    {
                        return true;
                    }
                }
            }

            return false;
        }).ToList();
        return num0010;
    }

    /// <summary>
    /// Elevated-band encounters count in either of two ways. One is a same-day follow-up order (2
    /// to 3 or 4 to 6 months) together with a same-day lifestyle-type order. The other is a
    /// same-day referral whose NegationReason code is in the elevated-blood-pressure value set.
    /// Orders come from InterventionOrders, not the refusals list used for exceptions.
    /// </summary>
    private List<EncounterRef> NUM0020(PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // 4NR: [120,129], (-inf, 80)

        var mun0020 = EncounterWithElevatedBPReadingSBP120to129AndDBPlessthan80(patient, result).Where(qe =>
            patient.InterventionOrders.Any(io =>
                TemporalOps.StartsSameDay(io, qe) &&
                (io.ActivityCode.Code == InterventionOrder_Followup2to3monthsfinding ||
                 io.ActivityCode.Code == InterventionOrder_Followup4to6monthsfinding)) &&
            patient.InterventionOrders.Any(io =>
                TemporalOps.StartsSameDay(io, qe) &&
                (io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation) ||
                 io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended) ||
                 io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations) ||
                 io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity) ||
                 io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption))) ||
             patient.InterventionOrders.Any(io =>
                 TemporalOps.StartsSameDay(io, qe) &&
                 io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) &&
                 io.NegationReason != null &&
                 io.NegationReason.ReasonCode.ValueSets.Contains(
                     Reason_FindingofElevatedBloodPressureorHypertension))).ToList();
        return mun0020;
    }

    /// <summary>
    /// First-hypertensive encounters count with a same-day follow-up-within-four-weeks order plus a
    /// lifestyle-type order, or with a qualifying referral alone.
    /// </summary>
    private List<EncounterRef> NUM0030(PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Grouping is (four-week follow-up and lifestyle) or referral, following the same
        // precedence as NUM0020.
        var num0030 =
            EncounterWithFirstHypertensiveReadingSBPGreaterthanorEqualto130ORDBPGreaterthanorEqualto80(patient,
                result).Where(qe =>
                patient.InterventionOrders.Any(io =>
                    TemporalOps.StartsSameDay(io, qe) &&
                    io.ActivityCode.ValueSets.Contains(InterventionOrder_FollowUpWithin4Weeks)) &&
                patient.InterventionOrders.Any(io =>
                    TemporalOps.StartsSameDay(io, qe) &&
                    (io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation) ||
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended) ||
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations) ||
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity) ||
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption))) ||
                 patient.InterventionOrders.Any(io =>
                     TemporalOps.StartsSameDay(io, qe) &&
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) &&
                     io.NegationReason != null &&
                     io.NegationReason.ReasonCode.ValueSets.Contains(
                         Reason_FindingofElevatedBloodPressureorHypertension))).ToList();
        return num0030;
    }

    /// <summary>
    /// Encounters in the 130 to 139 / 80 to 89 second-reading band count in two ways. One needs a
    /// same-day follow-up of 2 to 3 or 4 to 6 months, an EKG or hypertension laboratory order, and
    /// a lifestyle-type order. The other needs only a qualifying referral.
    /// </summary>
    private List<EncounterRef> NUM0040(PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // 4NR: [130,140), [80,90)
        var num0040 =
            EncounterwithSecondHypertensiveReadingSBP130to139ORDBP80to89(patient, result).Where(qe =>
            patient.InterventionOrders.Any(io =>
                TemporalOps.StartsSameDay(io, qe) &&
                (io.ActivityCode.Code == InterventionOrder_Followup2to3monthsfinding ||
                 io.ActivityCode.Code == InterventionOrder_Followup4to6monthsfinding)) &&
            (patient.DiagnosticStudyOrders.Any(dso =>
                 TemporalOps.StartsSameDay(dso, qe) && (dso.ActivityCode.Code == DiagnosticStudyOrder_EKGstudy ||
                                                        dso.ActivityCode.Code ==
                                                        DiagnosticStudyOrder_EKG12ChannelPanel)) ||
             patient.LaboratoryTestOrders.Any(lto =>
                 TemporalOps.StartsSameDay(lto, qe) &&
                 lto.ActivityCode.ValueSets.Contains(LaboratoryTestOrder_LaboratoryTestsHypertension))) &&
            (patient.InterventionOrders.Any(io =>
                 TemporalOps.StartsSameDay(io, qe) &&
                 (io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation) ||
                  io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended) ||
                  io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations) ||
                  io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity) ||
                  io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption)))) ||
             patient.InterventionOrders.Any(io =>
                 TemporalOps.StartsSameDay(io, qe) &&
                 io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) &&
                 io.NegationReason != null &&
                 io.NegationReason.ReasonCode.ValueSets.Contains(
                     Reason_FindingofElevatedBloodPressureorHypertension))).ToList();
        return num0040;
    }

    /// <summary>
    /// Encounters in the ≥140 / ≥90 second-reading band need the most orders. They count with a
    /// same-day four-week follow-up, an EKG or laboratory order, a hypertension medication order
    /// and a lifestyle-type order, or with a qualifying referral alone.
    /// </summary>
    private List<EncounterRef> NUM0050(PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // 2NR: [140, +inf); 
        var num0050 =
            EncounterwithSecondHypertensiveReadingSBPGreaterthanorEqualto140ORDBPGreaterthanorEqualto90(patient,
                result).Where(qe =>
                patient.InterventionOrders.Any(io =>
                    TemporalOps.StartsSameDay(io, qe) &&
                    io.ActivityCode.ValueSets.Contains(InterventionOrder_FollowUpWithin4Weeks)) &&
                ((patient.DiagnosticStudyOrders.Any(dso =>
                     TemporalOps.StartsSameDay(dso, qe) && (dso.ActivityCode.Code == DiagnosticStudyOrder_EKGstudy ||
                                                            dso.ActivityCode.Code ==
                                                            DiagnosticStudyOrder_EKG12ChannelPanel)) ||
                 patient.LaboratoryTestOrders.Any(lto =>
                     TemporalOps.StartsSameDay(lto, qe) &&
                     lto.ActivityCode.ValueSets.Contains(LaboratoryTestOrder_LaboratoryTestsHypertension))) &&
                 patient.MedicationsOrdered.Any(lto =>
                     TemporalOps.StartsSameDay(lto, qe) &&
                     lto.ActivityCode.ValueSets.Contains(MedicationOrder_PharmacologicTherapyforHypertension))) &&
                (patient.InterventionOrders.Any(io =>
                     TemporalOps.StartsSameDay(io, qe) &&
                     (io.ActivityCode.ValueSets.Contains(InterventionOrder_LifestyleRecommendation) ||
                      io.ActivityCode.ValueSets.Contains(InterventionOrder_WeightReductionRecommended) ||
                      io.ActivityCode.ValueSets.Contains(InterventionOrder_DietaryRecommendations) ||
                      io.ActivityCode.ValueSets.Contains(InterventionOrder_RecommendationtoIncreasePhysicalActivity) ||
                      io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralorCounselingforAlcoholConsumption)))) ||
                 patient.InterventionOrders.Any(io =>
                     TemporalOps.StartsSameDay(io, qe) &&
                     io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferraltoPrimaryCareorAlternateProvider) &&
                     io.NegationReason != null &&
                     io.NegationReason.ReasonCode.ValueSets.Contains(
                         Reason_FindingofElevatedBloodPressureorHypertension))).ToList();
        return num0050;
    }
}
