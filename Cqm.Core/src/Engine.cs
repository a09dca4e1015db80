/*
 * Computes quality-measure results by running each selected measure evaluator against each patient
 * for one measurement period and folding its output into one aggregate per measure. All three
 * Compute overloads follow the same steps: build the period and a MeasureComputeResult, check the
 * registered evaluators, create the aggregates, evaluate the patients, then attach the aggregates.
 * A failure that escapes the evaluation is caught and returned as text in Errors instead of being
 * thrown. The IEnumerable overload also moves the per-patient lists out of the aggregates into
 * separate contribution objects, and the BlockingCollection overload takes patients as a producer
 * adds them.
 */
using Microsoft.Extensions.Logging;

namespace Cqm.Core
{
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using Cqm.Measures;
    using Cqm.Models.Core;
    using Cqm.Models.Qrda;

    /// <summary>
    /// Holds the evaluator set that every Compute call chooses from; Measures is settable, so each
    /// call checks it again rather than trusting the constructor.
    /// </summary>
    public class Engine
    {
        private readonly ILogger logger;

        /// <summary>
        /// Stores the evaluators without checking them; checks run inside each Compute call. A null
        /// logger is tolerated where the logger is used with a null-conditional call.
        /// </summary>
        public Engine(IEnumerable<IMeasureEvaluator>  evaluators, ILogger logger)
        {
            Measures = evaluators;
            this.logger = logger;
        }

        public IEnumerable<IMeasureEvaluator> Measures { get; set; }

        /// <summary>
        /// Unlike the other overloads, this one does not call ValidateArguments, so an empty
        /// patient sequence gives zero totals and unknown measure ids select nothing. The patients
        /// sequence is enumerated only once.
        /// </summary>
        public MeasureCompute Compute(IEnumerable<PatientRoot> patients, List<string> measures,
            DateTime fromDate, DateTime toDate, bool enableDiagnostics = false)
        {
            var result = new MeasureCompute();

            Diagnostics diagnostics = null;
            Stopwatch stopWatch = null;

            if (enableDiagnostics)
            {
                diagnostics = new Diagnostics();
                // One stopwatch is started and stopped around each patient, so ElapsedMilliseconds
                // adds up only the time spent in the per-patient loop and leaves out setup.
                stopWatch = new Stopwatch();
                stopWatch.Reset();
            }

            var period = new MeasurementPeriod()
            {
                EffectiveTime = new DateRangeRef() { Low = fromDate, High = toDate }
            };
            var computeResults = new MeasureComputeResult()
            {
                ReportDate = DateTime.UtcNow,
                PeriodFrom = fromDate,
                PeriodTo = toDate,
                Measures = measures,
                TotalPatients = 0
            };
            try
            {
                ValidateMeasureEvaluators();

                // Materialized once so the inner loop does not rerun the filter for every patient;
                // the order follows Measures, not the requested list.
                var measureEvaluators = this.Measures.Where(m => measures.Contains(m.MeasureId)).ToList();
                var aggregates = new List<MeasureResultAggregate>(measureEvaluators.Count());
                foreach (var measure in measureEvaluators)
                {
                    // Aggregates are created before any patient is read and are found later by
                    // MeasureId, which relies on ValidateMeasureEvaluators having rejected
                    // duplicate ids.
                    var aggregate = measure.CreateResult();
                    aggregates.Add(aggregate);
                }

                foreach (var patient in patients)
                {
                    if (enableDiagnostics)
                        stopWatch.Start();

                    // Counted while enumerating because the size of an IEnumerable is not known in
                    // advance.
                    computeResults.TotalPatients++;

                    foreach (var measure in measureEvaluators)
                    {
                        List<LogicResult> contributions = null;
                        // An exception from one evaluator for one patient is logged and swallowed;
                        // contributions stays null, so that pair adds nothing and the other
                        // measures and patients continue.
                        try
                        {
                            contributions = measure.Evaluate(patient, period);
                        }
                        catch (Exception e)
                        {
                            logger?.LogError(e, $"Compute Job: {patient.PatientRef.Name}:{patient.PatientRef.PatientId} : ERR: {e.Message}");
                        }

                        // Null or empty evaluator output is skipped so Aggregate only receives
                        // real contributions.
                        if (contributions != null && contributions.Count > 0)
                        {
                            var measureAggregate = aggregates.First(m => m.MeasureId == measure.MeasureId);
                            measure.Aggregate(measureAggregate, contributions);
                        }
                    }

                    if (enableDiagnostics)
                    {
                        diagnostics.TotalPatients++;
                        stopWatch.Stop();
                    }
                }

                if (enableDiagnostics)
                {
                    // The total is the accumulated per-patient time; Average runs only after
                    // TotalPatients and TotalMilliseconds hold their final values.
                    diagnostics.TotalMilliseconds = stopWatch.ElapsedMilliseconds;
                    diagnostics.Average();
                    computeResults.ComputeDiagnostics = diagnostics;
                }

                computeResults.Results = aggregates;
                result.Compute = computeResults;
                // Must follow the assignment of Results, because CreateContributions reads
                // computeResults.Results and strips the patient lists from those same objects.
                result.Contributions = CreateContributions(computeResults);

                return result;
            }

            catch (Exception e)
            {
                // Results and Contributions stay unset on failure, but the period, report date and
                // patients counted so far are still returned.
                computeResults.Errors = new List<string>() { e.ToString() };
                result.Compute = computeResults;
                return result;
            }
        }

        /// <summary>
        /// Splits patient detail from the summary: each logic result and stratum hands its Patients
        /// list to a new contribution object, then its own Patients and MeasureObservations are set
        /// to null. For example, one aggregate with two logic results, one holding three strata,
        /// yields one MeasureComputeContribution with two LogicContribution entries, one of them
        /// carrying three StratumContribution entries. The input is changed in place, so a second
        /// call would copy null lists.
        /// </summary>
        List<MeasureComputeContribution> CreateContributions(MeasureComputeResult computeResults)
        {
            var contributions = new List<MeasureComputeContribution> ();

            if (computeResults.Results != null)
            {
                foreach (var measureResult in computeResults.Results)
                {
                    var contribution = new MeasureComputeContribution {MeasureId = measureResult.MeasureId};

                    contribution.Results = new List<LogicContribution>();
                    foreach (var logicResult in measureResult.Results)
                    {
                        var logic = new LogicContribution
                        {
                            Name = logicResult.Name,
                            Patients = logicResult.Patients
                        };
                        // The list reference was already copied into the new LogicContribution, so
                        // clearing it here leaves only the summary numbers on the result.
                        logicResult.Patients = null;
                        logicResult.MeasureObservations = null;

                        // When the source has no strata, StratumAggregates on the contribution
                        // stays null rather than becoming an empty list.
                        if (logicResult.StratumAggregates != null)
                        {
                            logic.StratumAggregates = new List<StratumContribution> ();
                            foreach (var stratumResult in logicResult.StratumAggregates)
                            {
                                var strat = new StratumContribution
                                {
                                    Name = stratumResult.Name,
                                    Patients = stratumResult.Patients
                                };
                                logic.StratumAggregates.Add(strat);

                                stratumResult.Patients = null;
                                stratumResult.MeasureObservations = null;
                            }
                        }

                        contribution.Results.Add(logic);
                    }

                    contributions.Add(contribution);
                }
            }
            return contributions;
        }

        /// <summary>
        /// Executes all measure analysis collecting results into a aggregate object for analysis <see cref="MeasureComputeResult"/>
        ///
        /// CMS ecqm measure calculation model requires the full collection of patients to perform calculations and is memory bound.
        /// </summary>

        public MeasureComputeResult Compute(List<PatientRoot> patients, List<string> measures,
            DateTime fromDate, DateTime toDate)
        {
            // The loop runs by measure and then by patient, so each aggregate is complete before
            // the next measure starts. Any exception from Evaluate or Aggregate ends the whole run
            // in the catch, and no Contributions split is made here.
            var period = new MeasurementPeriod()
            {
                EffectiveTime = new DateRangeRef() { Low = fromDate, High = toDate }
            };
            var computeResults = new MeasureComputeResult()
            {
                ReportDate = DateTime.UtcNow,
                PeriodFrom = fromDate,
                PeriodTo = toDate,
                Measures = measures,
                TotalPatients = patients.Count
            };
            try
            {
                ValidateMeasureEvaluators();
                ValidateArguments(measures, patients, period);

                var measureEvaluators = this.Measures.Where(m => measures.Contains(m.MeasureId));
                var aggregates = new List<MeasureResultAggregate>(measureEvaluators.Count());
                foreach (var measure in measureEvaluators)
                {
                    var aggregate = measure.CreateResult();

                    foreach (var patient in patients)
                    {
                        var contributions =
                            measure.Evaluate(patient, period);

                        // Aggregate is called for every patient, including when Evaluate returns
                        // null or an empty list.
                        measure.Aggregate(aggregate, contributions);
                    }


                    aggregates.Add(aggregate);
                }

                computeResults.Results = aggregates;

                return computeResults;
            }

            catch (Exception e)
            {
                computeResults.Errors = new List<string>();
                computeResults.Errors.Add(e.ToString());
                return computeResults;
            }
        }



        /// <summary>
        /// Executes all measure analysis collecting results into a aggregate object for analysis <see cref="MeasureComputeResult"/>
        /// </summary>

        public MeasureComputeResult Compute(BlockingCollection<PatientRoot> patients, List<string> measures,
            DateTime fromDate, DateTime toDate, bool enableDiagnostics = false)
        {
            Diagnostics diagnostics = null;
            Stopwatch stopWatch = null;

            if (enableDiagnostics)
            {
                diagnostics = new Diagnostics();
                stopWatch = new Stopwatch();
                stopWatch.Reset();
            }

            var period = new MeasurementPeriod()
            {
                EffectiveTime = new DateRangeRef() {Low = fromDate, High = toDate}
            };
            var computeResults = new MeasureComputeResult()
            {
                ReportDate = DateTime.UtcNow,
                PeriodFrom = fromDate,
                PeriodTo = toDate,
                Measures = measures,
                TotalPatients = 0
            };
            try
            {
                ValidateMeasureEvaluators();
                // The matching overload only rejects a null collection, because items may still be
                // added after this call.
                ValidateArguments(measures, patients, period);

                var measureEvaluators = this.Measures.Where(m => measures.Contains(m.MeasureId));
                var aggregates = new List<MeasureResultAggregate>(measureEvaluators.Count());
                foreach (var measure in measureEvaluators)
                {
                    var aggregate = measure.CreateResult();
                    aggregates.Add(aggregate);

                }

                // GetConsumingEnumerable removes each patient as it is taken and blocks while the
                // collection is empty; the loop ends only after the producer calls CompleteAdding
                // and the remaining items are consumed.
                foreach (var patient in patients.GetConsumingEnumerable())
                {
                    if (enableDiagnostics)
                        stopWatch.Start();

                    computeResults.TotalPatients++;

                    foreach (var measure in measureEvaluators)
                    {
                        // Unlike the IEnumerable overload, an evaluator exception here is not
                        // caught per patient, so it stops consumption and ends the run in the
                        // outer catch.
                        var contributions =
                            measure.Evaluate(patient, period);

                        var result = aggregates.First(m => m.MeasureId == measure.MeasureId);
                        measure.Aggregate(result, contributions);
                    }

                    if (enableDiagnostics)
                    {
                        diagnostics.TotalPatients++;
                        stopWatch.Stop();
                    }
                }

                if (enableDiagnostics)
                {
                    diagnostics.TotalMilliseconds = stopWatch.ElapsedMilliseconds;
                    diagnostics.Average();
                    computeResults.ComputeDiagnostics = diagnostics;
                }

                // No contribution split is done here, so patient lists remain inside the
                // aggregates.
                computeResults.Results = aggregates;

                return computeResults;
            }

            catch (Exception e)
            {
                computeResults.Errors = new List<string>();
                computeResults.Errors.Add(e.ToString());
                return computeResults;
            }
        }




        /// <summary>
        /// Checks every registered evaluator, not only the selected ones: throws when none exist,
        /// lets each evaluator's Validate throw, and rejects repeated MeasureIds, reporting only
        /// the first duplicate.
        /// </summary>
        void ValidateMeasureEvaluators()
        {
            if (this.Measures == null || this.Measures.Count() == 0)
            {
                throw new InvalidOperationException("No measure implementations found");
            }

            foreach (var measure in this.Measures)
            {
                measure.Validate();
            }

            var duplicates = this.Measures.GroupBy(def => def.MeasureId).Where(group => group.Count() > 1)
                .Select(group => group.Key).ToList();
            if (duplicates.Count > 0)
            {
                throw new InvalidOperationException("Duplicate measure implementations found for MeasureId " +
                                                    duplicates[0]);
            }
        }

        /// <summary>
        /// Empty lists are reported as ArgumentNullException just like null ones. The period needs
        /// a Low that is not DateTime.MinValue and a High strictly after Low, so fromDate equal to
        /// toDate fails.
        /// </summary>
        void ValidateArguments(List<string> measures, List<PatientRoot> patients, MeasurementPeriod period)
        {
            if (measures == null || measures.Count == 0)
            {
                throw new ArgumentNullException("measures");
            }

            if (patients == null || patients.Count == 0)
            {
                throw new ArgumentNullException("patients");
            }

            if (period == null || period.EffectiveTime == null || period.EffectiveTime.Low == DateTime.MinValue ||
                period.EffectiveTime.High == null || period.EffectiveTime.High <= period.EffectiveTime.Low)
            {
                throw new InvalidOperationException("Invalid MeasurementPeriod");
            }

            // Each requested id must match at least one registered evaluator; only the first
            // missing one is reported, so requesting A and X with only A registered gives "Invalid
            // MeasureId X".
            var invalids = measures.Where(m => this.Measures.Where(def => def.MeasureId == m).Count() == 0).ToList();
            if (invalids.Count > 0)
            {
                throw new InvalidOperationException("Invalid MeasureId " + invalids[0]);
            }
        }

        /// <summary>
        /// Same checks as the list version, except the patient collection may be empty when the
        /// call is made.
        /// </summary>
        void ValidateArguments(List<string> measures, BlockingCollection<PatientRoot> patients, MeasurementPeriod period)
        {

            if (measures == null || measures.Count == 0)
            {
                throw new ArgumentNullException("measures");
            }

            if (patients == null)
            {
                throw new ArgumentNullException("patients");
            }
            if (period == null || period.EffectiveTime == null || period.EffectiveTime.Low == DateTime.MinValue ||
                period.EffectiveTime.High == null || period.EffectiveTime.High <= period.EffectiveTime.Low)
            {
                throw new InvalidOperationException("Invalid MeasurementPeriod");
            }

            var invalids = measures.Where(m => this.Measures.Where(def => def.MeasureId == m).Count() == 0).ToList();
            if(invalids.Count>0)
            {
                throw new InvalidOperationException("Invalid MeasureId " + invalids[0]);
            }
        }
    }
}
