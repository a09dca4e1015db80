/*
 * Result models for one measure computation run. MeasureComputeResult records the period,
 * providers, measures, per-measure aggregates, errors and two Diagnostics timers. MeasureCompute
 * pairs that result with the contribution records. Each aggregate level, logic and stratum,
 * carries per-population ResultPart counters with breakdown dictionaries, observation values and
 * the contributing patients. Diagnostics computes its average only when Average is called.
 */
using Cqm.Models.Qrda;
using System.Collections.Generic;

namespace Cqm.Models.Core
{
    public class Diagnostics
    {
        public Diagnostics()
        {
            TotalPatients = 0;
            TotalMilliseconds = 0;
            AverageMilliseconds = 0.0f;
        }
        public int TotalPatients { get; set; }
        public long TotalMilliseconds { get; set; }
        public float AverageMilliseconds { get; set; }

        /// <summary>
        /// Call this once the totals are final, because nothing else updates AverageMilliseconds.
        /// For example, 1500 ms over 4 patients gives 375.0.
        /// </summary>
        public void Average()
        {
            // A zero or negative patient count yields 0 instead of the infinity or NaN that float
            // division would produce.
            if (TotalPatients <= 0)
            {
                AverageMilliseconds = 0.0f;
                return;
            }

            // Both operands are cast to float so the result keeps its fraction: 10 ms over 4
            // patients gives 2.5, not 2.
            AverageMilliseconds = (float)TotalMilliseconds / (float)TotalPatients;
        }
    }
    public class MeasureCompute
    {
        public MeasureComputeResult Compute { get; set; }
        public List<MeasureComputeContribution> Contributions { get; set; }
    }

    public class MeasureComputeResult
    {

        public string Id { get; set; }
        public DateTime ReportDate { get; set; }
        public DateTime PeriodFrom { get; set; }
        public DateTime PeriodTo { get; set; }
        public List<string> Providers { get; set; }
        public List<string> Measures { get; set; }
        public List <MeasureResultAggregate> Results { get; set; }
        public List<string> Errors { get; set; }

        public Diagnostics ComputeDiagnostics { get; set; }

        public Diagnostics LoadDiagnostics { get; set; }

        public int TotalPatients { get; set; }
    }

    public class MeasureResultAggregate
    {
        public string MeasureId { get; set; }
        public List<LogicResultAggregate> Results { get; set; }
    }

    public class ResultPart
    {
        public ResultPart()
        {
            // All four breakdown dictionaries start empty, so callers can add entries without null
            // checks.
            Races = new Dictionary<string, int>();
            Genders = new Dictionary<string, int>();
            Ethnicities = new Dictionary<string, int>();
            Payers = new Dictionary<string, int>();
        }
        public uint Count { get; set; }

        public Dictionary<string,int> Races { get; set; }
        public Dictionary<string, int> Genders { get; set; }
        public Dictionary<string, int> Ethnicities { get; set; }
        public Dictionary<string, int> Payers { get; set; }
    }

    public class ResultAggregateBase
    {
        /// <summary>
        /// Initializes Patients and all eight ResultPart counters. The three observation lists are
        /// not initialized and stay null until assigned.
        /// </summary>
        public ResultAggregateBase()
        {
            Patients = new List<PatientContribution>();
            PatientPopulation = new ResultPart();
            Denominator = new ResultPart();
            DenominatorExclusion = new ResultPart();
            Numerator = new ResultPart();
            NumeratorExclusion = new ResultPart();
            DenominatorException = new ResultPart();
            MeasurePopulation = new ResultPart();
            MeasurePopulationExclusion = new ResultPart();
        }

        public string Name { get; set; }

        public float MeasureObservationResult { get; set; }
        /// <summary>
        /// This double-precision field is separate from MeasureObservationResult and is set
        /// independently.
        /// </summary>
        public double MeasureObservationResultDouble { get; set; }

        public float MeasureDenomObservationResult { get; set; }

        public float MeasureNumerObservationResult { get; set; }

        public List<float> MeasureObservations { get; set; }

        public List<float> MeasureDenomObservations { get; set; }

        public List<float> MeasureNumerObservations { get; set; }
        public List<PatientContribution> Patients { get; set; }
        public ResultPart PatientPopulation { get; set; }
        public ResultPart Denominator { get; set; }
        public ResultPart DenominatorExclusion { get; set; }
        public ResultPart Numerator { get; set; }
        public ResultPart NumeratorExclusion { get; set; }
        public ResultPart DenominatorException { get; set; }
        public ResultPart MeasurePopulation { get; set; }
        public ResultPart MeasurePopulationExclusion { get; set; }
    }

    public class LogicResultAggregate : ResultAggregateBase
    {
        /// <summary>
        /// Not initialized, so it is null until assigned. Stratum aggregates share the base shape
        /// but have no nested strata of their own.
        /// </summary>
        public List<StratumResultAggregate> StratumAggregates { get; set; }
    }

    public class StratumResultAggregate : ResultAggregateBase
    {

    }
}
