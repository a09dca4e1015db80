/*
 * Evaluates one depression-measure population for a single patient in three stages that share
 * state through the LogicResult. PatientPopulation builds a lookback window before the measurement
 * period and keeps depression-linked encounters that end in it. It takes the earliest qualifying
 * assessment with a score above 9 started during one of them and, when the birth check passes,
 * stores it under the FirstIndexAssessment key and sets the population and strata.
 * DenominatorExclusion and Numerator read that stored assessment back to build a follow-up window
 * around its one-year anniversary, so they must run only after PatientPopulation has stored it.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cqm.Measures.EP
{
    #region Population1

    public class CMS159v10Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value-set OIDs matched against ActivityCode.ValueSets: Dysthymia and
        /// MajorDepressionIncludingRemission select the depression diagnoses, while the other four
        /// diagnosis sets feed the exclusion test e5.
        /// </summary>
        private const string Diagnosis_BipolarDisorder = "2.16.840.1.113883.3.67.1.101.1.128";
        private const string Diagnosis_Dysthymia = "2.16.840.1.113883.3.67.1.101.1.254";
        private const string Diagnosis_MajorDepressionIncludingRemission = "2.16.840.1.113883.3.67.1.101.3.2444";
        private const string Diagnosis_PersonalityDisorder = "2.16.840.1.113883.3.67.1.101.1.246";
        private const string Diagnosis_PervasiveDevelopmentalDisorder = "2.16.840.1.113883.3.464.1003.105.12.1152";
        private const string Diagnosis_SchizophreniaorPsychoticDisorder = "2.16.840.1.113883.3.464.1003.105.12.1104";

        private const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
        private const string EncounterPerformed_ContactorOfficeVisit = "2.16.840.1.113762.1.4.1080.5";
        private const string EncounterPerformed_Palliativecareencounter = "2.16.840.1.113883.3.600.1.1575";

        private const string InterventionOrder_PalliativeCare = "2.16.840.1.113883.3.600.1.1579";

        private const string AssessmentPerformed_PHQ9_PHQ_9MTools = "2.16.840.1.113883.3.67.1.101.1.263";
        private const string DeadFinding = "419099009";

        /// <summary>
        /// Key for result.Results; its text equals what nameof yields for the local
        /// FirstIndexAssessment in PatientPopulation, so storing and reading refer to the same
        /// entry.
        /// </summary>
        private const string FirstIndexAssessment = nameof(FirstIndexAssessment);

        /// <summary>
        /// Stratum names registered by the constructor and set by PatientPopulation; they are
        /// public, so code outside this class can refer to them.
        /// </summary>
        public const string Stratum1 = "Stratum 1";
        public const string Stratum2 = "Stratum 2";

        public CMS159v10Population1Evaluator()
        {
            Name = "Population1";
            AddStratum(Stratum1);
            AddStratum(Stratum2);
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient,
            MeasurementPeriod period, LogicResult result)
        {
            // Window anchored on the period start: for a period starting on the first of a month,
            // Low is 14 months earlier and High 2 months earlier, a 12-month span that closes two
            // months before the period begins.
            var DenominatorIdentificationPeriod = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = period.EffectiveTime.Low.AddMonths(-14),
                    High = period.EffectiveTime.Low.AddMonths(-2)
                }
            };

            // Depression = [“Diagnosis, Active”: Major Depression (Including Remission)] union [“Diagnosis, Active”: Dysthymia]
            var Depression = patient.Diagnosis.Where(diag => diag.ActivityCode.ValueSets.Contains(Diagnosis_MajorDepressionIncludingRemission) || diag.ActivityCode.ValueSets.Contains(Diagnosis_Dysthymia))
                .ToList();

            // DepressionEncounter = [“Encounter, Performed”: Contact/Office Visit] DepressionEncounter
            // where DepressionEncounter.relevantPeriod overlaps [“Diagnosis, Active”: Depression].effectiveTime
            // and DepressionEncounter.relevantPeriod ends during (start of 14, start of 2 )
            // where Depression occurs during DenominatorIdentificationPeriod
            var DepressionEncounter = patient.EncountersPerformed.Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_ContactorOfficeVisit)
                                                                               && Depression.Any(dep => TemporalOps.Overlaps(enc, dep))
                                                                               && TemporalOps.EndsDuring(enc, DenominatorIdentificationPeriod))
                .ToList();

            // Only numeric, non-ST results above 9 qualify (10 passes, 9 fails), and each must
            // start during some depression encounter; ordering by EffectiveTime.Low makes
            // FirstOrDefault the earliest match, or null when none exists.
            var FirstIndexAssessment =
                patient.AssessmentPerformed
                    .Where(
                        ap => ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_PHQ9_PHQ_9MTools)
                              && DepressionEncounter.Any(de => TemporalOps.StartsDuring(ap, de)) &&
                              ap.Result != null
                              && !ap.Result.IsTypeST
                              && !string.IsNullOrEmpty(ap.Result.Value)
                              && ap.Result.Value.ToDouble() > 9)
                    .OrderBy(o => o.EffectiveTime.Low).FirstOrDefault();

            // With no index assessment nothing is stored, so the patient gets no population, no
            // strata and no entry for the later stages.
            if (FirstIndexAssessment == null)
            {
                return;
            }

            // Compares patient.Birth with the index assessment start in years with threshold 12
            // and the inclusive flag set; the same call is repeated as the first half of s1.
            var p1 =
                TemporalOps.StartsBeforeStart(patient.Birth, FirstIndexAssessment, TemporalUnit.Year,
                    TemporalBound.Low, 12, true);

            if (p1)
            {
                // Storing happens only when p1 holds, which is the precondition
                // DenominatorExclusion and Numerator depend on when they index result.Results.
                result.Results.Add(nameof(FirstIndexAssessment), new List<ResultActivityRef> { FirstIndexAssessment });
                result.SetPatientPopulation(1);
            }


            // s1 adds a second birth check with threshold 18 on the High bound and the inclusive
            // flag off.
            var s1 = TemporalOps.StartsBeforeStart(patient.Birth, FirstIndexAssessment, TemporalUnit.Year,
                         TemporalBound.Low, 12, true) &&
                     TemporalOps.StartsBeforeStart(patient.Birth, FirstIndexAssessment, TemporalUnit.Year, TemporalBound.High, 18, false);

            if (p1 && s1)
            {
                result.SetStratum(Stratum1);
            }

            // s2 uses threshold 18 on the Low bound with the inclusive flag on; each stratum is
            // set only together with p1.
            var s2 = TemporalOps.StartsBeforeStart(patient.Birth, FirstIndexAssessment, TemporalUnit.Year, TemporalBound.Low, 18, true);

            if (p1 && s2)
            {
                result.SetStratum(Stratum2);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient,
            MeasurementPeriod period, LogicResult result)
        {
            // The stored list always holds exactly one assessment, so First returns the index
            // assessment itself.
            var FirstIndexAssessment = result.Results[CMS159v10Population1Evaluator.FirstIndexAssessment].First();

            // "Follow-up Assessment Period":
            //     Interval[
            //       FirstIndexAssessment.relevantPeriod.high + (12 months) - (60 days),
            //        FirstIndexAssessment.relevantPeriod.high + (12 months) + (60 days)
            //     ]
            var FollowUpAssessmentPeriod = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = FirstIndexAssessment.EffectiveTime.Low.AddMonths(12).AddDays(-60),
                    High = FirstIndexAssessment.EffectiveTime.Low.AddMonths(12).AddDays(60)
                }
            };

            // Follow-up window: the index start plus 12 months, then minus and plus 60 days,
            // giving 120 days centred on the anniversary. Each of e1 to e5 tests StartsBeforeEnd
            // against it with Minute, Low, 0 and the inclusive flag off.
            var e1 = patient.InterventionOrders.Any(ip => ip.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeCare)
                                                          && TemporalOps.StartsBeforeEnd(ip, FollowUpAssessmentPeriod, TemporalUnit.Minute, TemporalBound.Low, 0, false));

            var e2 = patient.EncountersPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(EncounterPerformed_Palliativecareencounter)
                                                           && TemporalOps.StartsBeforeEnd(ip, FollowUpAssessmentPeriod, TemporalUnit.Minute, TemporalBound.Low, 0, false));

            var e3 = patient.EncountersPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility)
                                                           && TemporalOps.StartsBeforeEnd(ip, FollowUpAssessmentPeriod, TemporalUnit.Minute, TemporalBound.Low, 0, false));

            // Unlike the other four tests, e4 has no value-set filter, so any expired record
            // passing the timing test counts.
            var e4 = patient.PatientCharacteristicExpired.Any(pce => TemporalOps.StartsBeforeEnd(pce, FollowUpAssessmentPeriod, TemporalUnit.Minute, TemporalBound.Low, 0, false));

            var e5 = patient.Diagnosis.Any(d => (d.ActivityCode.ValueSets.Contains(Diagnosis_BipolarDisorder)
                                                 || d.ActivityCode.ValueSets.Contains(Diagnosis_PersonalityDisorder)
                                                 || d.ActivityCode.ValueSets.Contains(Diagnosis_SchizophreniaorPsychoticDisorder)
                                                 || d.ActivityCode.ValueSets.Contains(Diagnosis_PervasiveDevelopmentalDisorder))
                                                && TemporalOps.StartsBeforeEnd(d, FollowUpAssessmentPeriod, TemporalUnit.Minute, TemporalBound.Low, 0, false));

            // Any one of the five tests is enough; the exclusion is set to 1 for the patient.
            if (e1 || e2 || e3 || e4 || e5)
            {
                result.SetDenominatorExclusion(1);
            }
        }


        public override void Numerator(MeasureSubject subject, PatientRoot patient,
            MeasurementPeriod period, LogicResult result)
        {
            var FirstIndexAssessment = result.Results[CMS159v10Population1Evaluator.FirstIndexAssessment].First();

            // "Follow-up Assessment Period":
            //     Interval[
            //       FirstIndexAssessment.relevantPeriod.high + (12 months) - (60 days),
            //        FirstIndexAssessment.relevantPeriod.high + (12 months) + (60 days)
            //     ]
            var FollowUpAssessmentPeriod = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = FirstIndexAssessment.EffectiveTime.Low.AddMonths(12).AddDays(-60),
                    High = FirstIndexAssessment.EffectiveTime.Low.AddMonths(12).AddDays(60)
                }
            };

            // FollowUpAssessment = First([“Assessment, Performed”: PHQ-9/M Tools] Assessment
            //     where Assessment.result >= 0
            //     and Assessment.relevantPeriod during “Follow-up Assessment Period”
            //     and Assessment.relevantPeriod starts after or concurrent with FirstIndexAssessment.relevantPeriod start
            //     sort by self.relevantPeriod.high starting 1 year after “FirstIndexAssessment.relevantPeriod.high”)
            IOrderedEnumerable<AssessmentPerformedRef> FollowUpAssessment = null;

            // Same follow-up window as in DenominatorExclusion, rebuilt from the stored index
            // assessment's start.
            if (FollowUpAssessmentPeriod != null)
            {
                // Selects matching assessments inside the window in ascending order of start; no
                // score filter applies at this step.
                FollowUpAssessment = patient.AssessmentPerformed.Where(ap =>
                        ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_PHQ9_PHQ_9MTools)
                        && TemporalOps.During(ap, FollowUpAssessmentPeriod))
                        .OrderBy(l => l.EffectiveTime.Low);

                if (FollowUpAssessment != null && FollowUpAssessment.Count() > 0)
                {
                    // The last item in ascending order is the assessment with the latest start,
                    // and only it decides the numerator.
                    var lastAssessment = FollowUpAssessment.Last();

                    // The latest assessment must have a numeric, non-ST result below 5: a score of
                    // 4 counts and 5 does not, and a null, empty or ST result leaves the numerator
                    // unset.
                    if (lastAssessment.Result != null && !lastAssessment.Result.IsTypeST &&
                        !string.IsNullOrEmpty(lastAssessment.Result.Value) &&
                        lastAssessment.Result.Value.ToDouble() < 5)
                    {
                        result.SetNumerator(1);
                    }
                }
            }

            return;
        }

    }
#endregion
}
