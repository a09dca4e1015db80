/*
 * Decides whether a patient enters population 1, is excluded from it, and meets the numerator,
 * passing the chosen index assessment between these steps through the shared LogicResult.
 * PatientPopulation finds depression-linked office-visit encounters in a 12-month window ending
 * two months before the measurement period starts. It then picks the earliest PHQ-9 assessment
 * near one of those encounters that scores above 9, stores it under a fixed key and assigns age
 * strata. DenominatorExclusion and Numerator read that key back, so they depend on
 * PatientPopulation having stored it, and both derive the same follow-up window around the
 * assessment's one-year mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    public class CMS159v12Population1Evaluator : LogicEvaluator
    {
        private const string Diagnosis_BipolarDisorder = "2.16.840.1.113883.3.67.1.101.1.128";
        private const string Diagnosis_Dysthymia = "2.16.840.1.113883.3.67.1.101.1.254";
        private const string Diagnosis_MajorDepressionIncludingRemission = "2.16.840.1.113883.3.67.1.101.3.2444";
        private const string Diagnosis_PersonalityDisorder = "2.16.840.1.113883.3.67.1.101.1.246";
        private const string Diagnosis_PervasiveDevelopmentalDisorder = "2.16.840.1.113883.3.464.1003.105.12.1152";
        private const string Diagnosis_SchizophreniaorPsychoticDisorder = "2.16.840.1.113883.3.464.1003.105.12.1104";
        private const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
        private const string EncounterPerformed_ContactorOfficeVisit = "2.16.840.1.113762.1.4.1080.5";
        private const string AssessmentPerformed_PHQ9_PHQ_9MTools = "2.16.840.1.113883.3.67.1.101.1.263";
        /// <summary>
        /// Key under which the index assessment is stored in result.Results; PatientPopulation
        /// declares a local of the same name that shadows it, so the key is referenced with the
        /// class prefix there.
        /// </summary>
        private const string FirstIndexAssessment = nameof(FirstIndexAssessment);
        public const string Stratum1 = "Stratum 1";
        public const string Stratum2 = "Stratum 2";
        /// <summary>
        /// Names the population and registers the two strata labels that PatientPopulation may set.
        /// </summary>
        public CMS159v12Population1Evaluator()
        {
            Name = "Population1";
            AddStratum(Stratum1);
            AddStratum(Stratum2);
        }
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The identification window runs from 14 months to 2 months before the period start,
            // e.g. a period starting in month 1 of year Y gives month 11 of year Y-2 through month
            // 11 of year Y-1.
            var DenominatorIdentificationPeriod = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = period.EffectiveTime.Low.AddMonths(-14),
                    High = period.EffectiveTime.Low.AddMonths(-2)
                }
            };
            // Diagnoses in either depression value set; each qualifying encounter below must
            // overlap at least one of them.
            List<DiagnosisRef> Depression = patient.Diagnosis.Where(diag => diag.ActivityCode.ValueSets.Contains(Diagnosis_MajorDepressionIncludingRemission) || diag.ActivityCode.ValueSets.Contains(Diagnosis_Dysthymia)).ToList();
            // A qualifying encounter is a contact or office visit that overlaps a depression
            // diagnosis and ends inside the identification window.
            List<EncounterRef> DepressionEncounter = patient.EncountersPerformed.Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_ContactorOfficeVisit) && Depression.Any(dep => enc.Overlaps(dep)) && enc.EndsDuring(DenominatorIdentificationPeriod)).ToList();
            // The index assessment is the earliest PHQ-9 assessment that starts between 7 days
            // before a qualifying encounter's start and that encounter's end, with a non-ST
            // numeric result strictly above 9 (10 qualifies, 9 does not); it is null when none
            // exists.
            AssessmentPerformedRef? FirstIndexAssessment = patient.AssessmentPerformed.Where(ap => ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_PHQ9_PHQ_9MTools) && DepressionEncounter.Any(de => ap.StartsDuring(new EventRef { EffectiveTime = new DateRangeRef { Low = de.EffectiveTime.Low.AddDays(-7), High = de.EffectiveTime.High } })) && ap.Result != null && !ap.Result.IsTypeST && !string.IsNullOrEmpty(ap.Result.Value) && ap.Result.Value.ToDouble() > 9).OrderBy(o => o.EffectiveTime.Low).FirstOrDefault();
            if (FirstIndexAssessment == null)
            {
                // Without an index assessment the patient is not in the population and nothing is
                // stored for the later steps.
                return;
            }
            // Age check of birth against the index assessment's start with a 12-year bound;
            // population membership requires it.
            bool PatientAge1 = patient.Birth.StartsBeforeStart(FirstIndexAssessment, TemporalUnit.Year, TemporalBound.Low, 12, true);
            if (PatientAge1)
            {
                // Stored for DenominatorExclusion and Numerator, which both read its first entry.
                result.Results.Add(CMS159v12Population1Evaluator.FirstIndexAssessment, new List<ResultActivityRef> { (ResultActivityRef)FirstIndexAssessment });
                result.SetPatientPopulation(1);
            };
            // Stratum 1 adds an 18-year upper bound to the 12-year lower bound, while Stratum 2
            // uses an 18-year lower bound instead; each stratum is set only when PatientAge1 also
            // holds.
            bool PatientAge2 = patient.Birth.StartsBeforeStart(FirstIndexAssessment, TemporalUnit.Year, TemporalBound.Low, 12, true) && patient.Birth.StartsBeforeStart(FirstIndexAssessment, TemporalUnit.Year, TemporalBound.High, 18, false);
            if (PatientAge1 && PatientAge2)
            {
                result.SetStratum(Stratum1);
            };
            bool PatientAge3 = patient.Birth.StartsBeforeStart(FirstIndexAssessment, TemporalUnit.Year, TemporalBound.Low, 18, true);
            if (PatientAge1 && PatientAge3)
            {
                result.SetStratum(Stratum2);
            };
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Reads the assessment stored by PatientPopulation, so that entry must already exist.
            var firstIndexAssessment = result.Results[CMS159v12Population1Evaluator.FirstIndexAssessment].First();
            // The follow-up window spans 60 days either side of the index assessment's one-year
            // mark, e.g. an index start on day D gives D + 12 months - 60 days through D + 12
            // months + 60 days.
            var FollowUpAssessmentPeriod = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = firstIndexAssessment.EffectiveTime.Low.AddMonths(12).AddDays(-60),
                    High = firstIndexAssessment.EffectiveTime.Low.AddMonths(12).AddDays(60)
                }
            };

            // Long-term residential care, death and the listed diagnoses are each tested with
            // StartsBeforeEnd against the follow-up window at minute granularity.
            bool CareServicesinLongTermResidentialFacility = patient.EncountersPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) && ip.StartsBeforeEnd(FollowUpAssessmentPeriod, TemporalUnit.Minute, TemporalBound.Low));

            bool Expired = patient.PatientCharacteristicExpired.Any(pce => pce.StartsBeforeEnd(FollowUpAssessmentPeriod, TemporalUnit.Minute, TemporalBound.Low));

            bool DepressionorotherrelatedDiagnosesbeforeorduringperiodrep = patient.Diagnosis.Any(d => (d.ActivityCode.ValueSets.Contains(Diagnosis_BipolarDisorder) || d.ActivityCode.ValueSets.Contains(Diagnosis_PersonalityDisorder) || d.ActivityCode.ValueSets.Contains(Diagnosis_SchizophreniaorPsychoticDisorder) || d.ActivityCode.ValueSets.Contains(Diagnosis_PervasiveDevelopmentalDisorder)) && d.StartsBeforeEnd(FollowUpAssessmentPeriod, TemporalUnit.Minute, TemporalBound.Low));

            // Any single condition excludes the patient; hospice and palliative care are checked
            // against the measurement period, not the follow-up window.
            if (patient.HasHospice(period) || patient.PalliativeCareInPeriod(period) || CareServicesinLongTermResidentialFacility || Expired || DepressionorotherrelatedDiagnosesbeforeorduringperiodrep)
            {
                result.SetDenominatorExclusion(1);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Rebuilds the same follow-up window as DenominatorExclusion from the stored index
            // assessment.
            var firstIndexAssessment = result.Results[CMS159v12Population1Evaluator.FirstIndexAssessment].First();
            var FollowUpAssessmentPeriod = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = firstIndexAssessment.EffectiveTime.Low.AddMonths(12).AddDays(-60),
                    High = firstIndexAssessment.EffectiveTime.Low.AddMonths(12).AddDays(60)
                }
            };
            // PHQ-9 assessments during the follow-up window, sorted by start so that the last
            // element is the latest.
            var FollowUpAssessments = patient.AssessmentPerformed.Where(ap => ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_PHQ9_PHQ_9MTools) && ap.During(FollowUpAssessmentPeriod))
                .OrderBy(l => l.EffectiveTime.Low);

            if (FollowUpAssessments.Count() > 0)
            {
                // Takes the latest assessment with a non-empty result value; earlier ones are
                // ignored even if they scored lower.
                var FollowUpMostRecent = FollowUpAssessments.LastOrDefault(x => !string.IsNullOrEmpty(x.Result?.Value));

                // That latest value must be non-ST and strictly below 5, e.g. 4 counts and 5 does
                // not; if the latest result is ST-typed, the patient gets no numerator.
                if (FollowUpMostRecent != null && FollowUpMostRecent.Result != null && !FollowUpMostRecent.Result.IsTypeST && !string.IsNullOrEmpty(FollowUpMostRecent.Result.Value) && FollowUpMostRecent.Result.Value.ToDouble() < 5)
                {
                    result.SetNumerator(1);
                }
            }
        }
    }
}
