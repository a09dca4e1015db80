using System.Collections.Generic;

using Cqm.Models.Core;

namespace Cqm.Measures
{
    /// <summary>
    /// One population set of a measure. Evaluate builds the patient's LogicResult and calls the
    /// population steps in the order of the measure model; a measure overrides the steps it has.
    /// </summary>
    public abstract class LogicEvaluator
    {
        /// <summary>
        /// The name of this population set, unique within its measure.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The stratum names, in the order their aggregates are made.
        /// </summary>
        public List<string> Stratums { get; } = new List<string>();

        /// <summary>
        /// How this population set's observations fold into one result; Unknown is unset.
        /// </summary>
        public MeasureObservationOp Operator { get; set; }

        protected void AddStratum(string name)
        {
            Stratums.Add(name);
        }

        /// <summary>
        /// Runs the steps for one patient. The initial population comes first and gates the rest:
        /// proportion measures then take the denominator, its exclusions, the numerator, its
        /// exclusions and the denominator exceptions, each only for what is left by the step
        /// before; ratio measures take each population and the observations on their own; a
        /// continuous variable takes the measure population, its exclusions and the observations;
        /// a cohort stops at the initial population.
        /// </summary>
        public LogicResult Evaluate(MeasureSubject subject, MeasureScoring scoring, PatientRoot patient, MeasurementPeriod period)
        {
            LogicResult result = new LogicResult(subject)
            {
                Name = Name,
                Patient = patient.PatientRef
            };

            PatientPopulation(subject, scoring, patient, period, result);
            if (result.PatientPopulationCount == 0)
            {
                return result;
            }

            switch (scoring)
            {
                case MeasureScoring.Proportion:
                    Denominator(subject, patient, period, result);
                    if (result.DenominatorCount == 0)
                    {
                        return result;
                    }
                    DenominatorExclusion(subject, patient, period, result);
                    // Only the units left in the denominator go on; for a patient-based measure an
                    // exclusion ends the evaluation.
                    if (result.DenominatorExclusionCount >= result.DenominatorCount)
                    {
                        return result;
                    }
                    Numerator(subject, patient, period, result);
                    if (result.NumeratorCount > 0)
                    {
                        NumeratorExclusion(subject, patient, period, result);
                    }
                    // Exceptions are looked for only among the units that did not meet the numerator.
                    if (result.NumeratorCount < result.DenominatorCount - result.DenominatorExclusionCount)
                    {
                        DenominatorException(subject, patient, period, result);
                    }
                    break;
                case MeasureScoring.Ratio:
                    Denominator(subject, patient, period, result);
                    DenominatorExclusion(subject, patient, period, result);
                    Numerator(subject, patient, period, result);
                    NumeratorExclusion(subject, patient, period, result);
                    MeasureObservation(subject, patient, period, result);
                    break;
                case MeasureScoring.ContinuousVariable:
                    MeasurePopulation(subject, patient, period, result);
                    MeasurePopulationExclusion(subject, patient, period, result);
                    MeasureObservation(subject, patient, period, result);
                    break;
            }
            return result;
        }

        /// <summary>
        /// The initial population; it runs first, so evaluators build their per-patient state here.
        /// </summary>
        public virtual void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
        }

        /// <summary>
        /// By default the denominator is the whole initial population.
        /// </summary>
        public virtual void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            result.SetDenominator(result.PatientPopulationCount);
        }

        public virtual void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
        }

        public virtual void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
        }

        public virtual void NumeratorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
        }

        public virtual void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
        }

        /// <summary>
        /// By default the measure population is the initial population, overall and per stratum,
        /// unless PatientPopulation already set it.
        /// </summary>
        public virtual void MeasurePopulation(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (result.MeasurePopulationCount == 0)
            {
                result.SetMeasurePopulation(result.PatientPopulationCount);
            }
            foreach (KeyValuePair<string, uint> stratum in result.VariableStratumResultsIPOP)
            {
                if (!result.VariableStratumResultsMSRPOPL.ContainsKey(stratum.Key))
                {
                    result.SetStratumMSRPOPL(stratum.Key, stratum.Value);
                }
            }
        }

        public virtual void MeasurePopulationExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
        }

        public virtual void MeasureObservation(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
        }
    }
}
