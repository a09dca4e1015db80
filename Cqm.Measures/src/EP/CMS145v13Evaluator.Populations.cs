/*
 * Two population evaluators for CMS145v13 share one pattern and read only the values exposed by
 * `this.Query` from `CMS145v13EvaluatorBase`. In each, `Denominator` sets 1 when a list of
 * qualifying CAD encounters is non-empty, `DenominatorException` sets 1 when any exclusion flag
 * holds, and `Numerator` sets 1 when beta-blocker therapy is ordered or being taken. Population1
 * uses the moderate-or-severe-LVSD history variants and Population2 the prior-MI variants. The
 * `subject`, `patient` and `period` arguments go unused, and results are reported only through the
 * `LogicResult` setters.
 */
using Cqm.Models;
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Population 1 evaluator for CMS145v13.
    /// </summary>
    public class CMS145v13Population1Evaluator : CMS145v13EvaluatorBase
    {
        public CMS145v13Population1Evaluator() : base()
        {
            // This name tells this evaluator's results apart from the sibling that is named
            // "Population2".
            this.Name = "Population1";
        }
        /// <inheritdoc />
        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // An empty list means the patient has no CAD encounter with LVSD history, so the
            // method returns early and `result` keeps whatever denominator it already held.
            if (this.Query.QualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd.Count == 0)
                return;

            // The value is 1 no matter how many qualifying encounters exist, so 3 encounters still
            // count once.
            result.SetDenominator(1);
        }

        /// <inheritdoc />
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // A single true flag is enough, and `||` stops at the first true one, so flags after
            // it are not read.
            bool inException =
                this.Query.HasArrhythmiaWithQualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd ||
                this.Query.HasAsthmaWithQualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd ||
                this.Query.HasBradycardiaWithQualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd ||
                this.Query.HasHypotensionWithQualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd ||
                this.Query.HasConsecutiveHeartRatesLessThan50WithQualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd ||
                this.Query.HasAllergyOrIntoleranceToBetaBlockerTherapyIngredientWithQualifyingCadEncounterNadHistoryOfModerateOrSevereLvsd ||
                this.Query.HasDiagnosisOfAllergyOrIntoleranceToBetaBlockerTherrapyWithQualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd ||
                this.Query.HasMedicalOrPatientReasonForNotOrderingBetaBlockerForLvsd ||
                this.Query.HasAtrioventricularBlockWithQualifyingCadEncounterAndHistoryOfModerateOrSevereLvsdWithoutCardiacPacer;

            // This method does not check the denominator itself; it only raises the exception when
            // a flag is set.
            if (inException)
            {
                result.SetDenominatorException(1);
            }
        }

        /// <inheritdoc />
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Either condition is enough, so a patient with no order who is already taking LVSD
            // beta-blocker therapy still counts.
            bool inNumerator =
                this.Query.HasBetaBlockerTherapyForLvsdOrdered ||
                this.Query.IsCurrentlyTakingBetaBlockerTherapyForLvsd;

            // When false, `result` is not touched, so no numerator value of 0 is written.
            if (inNumerator)
            {
                result.SetNumerator(1);
            }
        }
    }

    /// <summary>
    /// Population 2 evaluator for CMS145v13.
    /// </summary>
    public class CMS145v13Population2Evaluator : CMS145v13EvaluatorBase
    {
        public CMS145v13Population2Evaluator() : base()
        {
            // This name tells this evaluator's results apart from the "Population1" sibling.
            this.Name = "Population2";
        }

        /// <inheritdoc />
        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // This uses the same gate as Population1, but on the list of CAD encounters with a
            // prior MI.
            if (this.Query.QualifyingCadEncounterAndPriorMi.Count == 0)
                return;

            result.SetDenominator(1);
        }

        /// <inheritdoc />
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The flags mirror Population1's exclusions but use the prior-heart-attack variants;
            // the reason-not-ordered flag is for beta-blocker therapy in general, not the LVSD one.
            bool inException =
                this.Query.HasArrhythmiaWithQualifyingCadEncounterAndPriorMi ||
                this.Query.HasAsthmaWithQualifyingCadEncounterAndPriorMi ||
                this.Query.HasBradycardiaWithQualifyingCadEncounterAndPriodMi ||
                this.Query.HasHypotensionWithQualifyingCadEncounterAndPriorMi ||
                this.Query.HasConsecutiveHeartRatesLessThan50WithQualifyingCadEncounterAndPriorMi ||
                this.Query.HasAllergyOrIntoleranceToBetaBlockerTherapyIngredientWithQualifyingCadEncounterAndPriorMi ||
                this.Query.HasDiagnosisOfAllergyOrIntoleranceToBetaBlockerTherapyWithQualifyingCadEncounterAndPriorMi ||
                this.Query.HasMedicalOrPatientReasonForNotOrderingBetaBlockerTherapy ||
                this.Query.HasAtrioventricularBlockWithQualifyingCadEncounterAndPriorMiWihtoutCardiacPacer;

            if (inException)
            {
                result.SetDenominatorException(1);
            }
        }

        /// <inheritdoc />
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // These are the general beta-blocker flags, not the LVSD-specific ones that
            // Population1 reads.
            bool inNumerator = this.Query.HasBetaBlockerTherapyOrdered || this.Query.IsCurrentlyTakingBetaBlockerTherapy;

            if (inNumerator)
            {
                result.SetNumerator(1);
            }
        }
    }
}
