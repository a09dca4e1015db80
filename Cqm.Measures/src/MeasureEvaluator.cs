/*
 * Turns a measure's population-set logic into per-patient results and folds them into running
 * totals. A subclass registers its population sets through AddLogic, and Validate checks the
 * configuration. CreateResult builds one result container per population set, in registration
 * order. Then, for each patient, Evaluate produces one LogicResult per population set in that same
 * order, and Aggregate merges that list into the container by position. Aggregation branches on
 * the scoring type: counts, stratum counts and demographic tallies are added per population, and
 * measure observations are pooled and re-summarised by MOBS after every patient.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures
{
    /// <summary>
    /// This file provides classes/base-classes for measure logic objects.
    /// It provides the basic infrastructure of the measure logic tree.
    /// </summary>


    /// <summary>
    /// A simple interface for any class that evaluates the logic for a measure (or a portion thereof).
    /// </summary>
    public abstract class MeasureEvaluator : IMeasureEvaluator
	{
        /// <summary>
        /// Registration order is load-bearing: Evaluate and CreateResult both walk this list front
        /// to back, and the aggregation methods pair units[i] with aggregate.Results[i], so the two
        /// lists must line up index for index.
        /// </summary>
        private List<LogicEvaluator> Evaluators = new List<LogicEvaluator>();

		/// <summary>
		/// The identifier of the Measure that this evaluator evaluates.
		/// </summary>
		public string MeasureId { get; set; }

		/// <summary>
		/// The subject of the measure: patient, discharge, fictional, etc.
		/// </summary>
		public MeasureSubject Subject { get; set; }

        /// <summary>
        /// The scoring method used to evaluate the given measure.
        /// </summary>
        public MeasureScoring Scoring { get; set; }

        /// <summary>
        /// Flag if there is a scoring operator.  Only active if scoring is "CONT"
        /// </summary>
        public MeasureObservationOp Operator { get; set; }

		/// <summary>
		/// Adds a specified logic evaluator to this evaluator.
		/// </summary>
		/// <param name="logic"></param>
		protected void AddLogic(LogicEvaluator logic)
		{
			// Nothing is checked here; empty or duplicate names are only caught when Validate runs
			// over the whole list.
			this.Evaluators.Add(logic);
		}
		
		/// <summary>
		/// Validates that this measure is properly configured and ready for evaluation.
		/// </summary>
		public void Validate()
		{
			// Checks run in a fixed order and the first failure throws an
			// InvalidOperationException. Each message carries the assembly-qualified name of the
			// concrete subclass so the faulty measure can be identified.
			if (string.IsNullOrEmpty(this.MeasureId))
			{
				throw new InvalidOperationException("Invalid MeasureId in " + GetType().AssemblyQualifiedName);
			}

			if (this.Subject == MeasureSubject.None)
			{
				throw new InvalidOperationException("Invalid Subject in " + GetType().AssemblyQualifiedName);
			}

			if (this.Scoring == MeasureScoring.None)
			{
				throw new InvalidOperationException("Invalid Scoring in " + GetType().AssemblyQualifiedName);
			}

			// An operator is demanded only for continuous-variable scoring, so a Ratio measure may
			// pass with Operator still Unknown; its observations then reach MOBS with no matching
			// operator.
			if (this.Scoring == MeasureScoring.ContinuousVariable && this.Operator == MeasureObservationOp.Unknown)
			{
				throw new InvalidOperationException("Invalid Scoring Operator in " + GetType().AssemblyQualifiedName);
			}

			if (this.Evaluators.Count == 0)
			{
				throw new InvalidOperationException("No LogicEvaluators in " + GetType().AssemblyQualifiedName);
			}

			// Any registered evaluator whose Name is null or empty fails here. Names are the keys
			// the aggregation methods use to find an evaluator again.
			if (this.Evaluators.FirstOrDefault(l => string.IsNullOrEmpty(l.Name)) != null)
			{
				throw new InvalidOperationException("Invalid LogicEvaluator Name in " + GetType().AssemblyQualifiedName);
			}

			// Groups evaluators by Name using default string equality, which is case-sensitive,
			// and keeps the names seen more than once; for names A, B, A the list is [A]. Only the
			// first duplicate is reported.
			List<string> duplicateNames =
				(from logicEval in this.Evaluators
				group logicEval by logicEval.Name
					into g
					where g.Count() > 1
					select g.Key).ToList();

			if (duplicateNames.Count > 0)
			{
				throw new InvalidOperationException("Duplicate LogicEvaluator name found: " + duplicateNames[0] + " in " + GetType().AssemblyQualifiedName);
			}

			// Stratum names only need to be unique within one evaluator; two evaluators may reuse
			// the same stratum name. Uniqueness matters because aggregation finds a stratum
			// container by name with First and would always hit the first match.
			foreach (LogicEvaluator evaluator in this.Evaluators)
			{
				if (evaluator.Stratums != null && evaluator.Stratums.Count > 0)
				{
					duplicateNames =
					(from name in evaluator.Stratums
						group name by name
							into g
						 where g.Count() > 1
						 select g.Key).ToList();

					if (duplicateNames.Count > 0)
					{
						throw new InvalidOperationException("Duplicate Stratum name found: " + duplicateNames[0] + " in " + GetType().AssemblyQualifiedName);
					}
				}
			}
		}

		/// <summary>
		/// Evaluates the given patient/population against the logic of this MeasureEvaluator.
		/// </summary>
		/// <param name="patient">The patient or population to evaluate</param>
		/// <param name="period">The measurement period of this evaluation</param>
		/// <returns></returns>
		public List<LogicResult> Evaluate(PatientRoot patient, MeasurementPeriod period)
		{
			// Each evaluator receives the measure's Subject and Scoring. The returned list has
			// exactly one entry per evaluator, in registration order, which is the shape Aggregate
			// expects.
			List<LogicResult> resultList = new List<LogicResult>();
			foreach (LogicEvaluator logicEval in this.Evaluators)
			{
				LogicResult result = logicEval.Evaluate(this.Subject, this.Scoring, patient, period);
				resultList.Add(result);
			}
			return resultList;
		}

		/// <summary>
		/// Aggregates results into a MeasureResultAggregate based on the scoring type of this MeasureEvaluator.
		/// </summary>
		/// <param name="aggregate">Overall MeasureResultAggregate</param>
		/// <param name="units">Evaluation results for a given patient</param>
		public void Aggregate(MeasureResultAggregate aggregate, List<LogicResult> units)
		{
			// Cohort shares the proportion path. Every value other than Proportion, Cohort and
			// Ratio falls through to the continuous-variable path; Validate keeps None out.
			if (this.Scoring == MeasureScoring.Proportion || this.Scoring == MeasureScoring.Cohort)
			{
				this.AggregateProportion(aggregate, units);
			}
			else if (this.Scoring == MeasureScoring.Ratio)
			{
				this.AggregateRatio(aggregate, units);
			}
			else  // Scoring == MeasureScoring.ContinuousVariable
			{
				this.AggregateContinuousVariable(aggregate, units);
			}
		}

		/// <summary>
		/// Aggregates results into a MeasureResultAggregate of type "Proportion".
		/// </summary>
		/// <param name="aggregate">Overall MeasureResultAggregate</param>
		/// <param name="units">Evaluation results for a given patient</param>
		private void AggregateProportion(MeasureResultAggregate aggregate, List<LogicResult> units)
		{
			// Position i ties this unit to the container CreateResult built for the same
			// evaluator. A units list longer than aggregate.Results throws
			// ArgumentOutOfRangeException.
			for (int i = 0; i < units.Count; i++)
			{
				LogicResultAggregate logicAggregate = aggregate.Results[i];
				LogicResult unit = units[i];
				List<string>? stratums = null;
				if (unit != null)
				{
					// The evaluator is found again by the unit's Name; First throws
					// InvalidOperationException if no registered evaluator carries that name.
					stratums = this.Evaluators.First(e => e.Name == unit?.Name).Stratums;
				}

				// One contribution records which populations this patient reached overall.
				// strataContributions holds one separate record per stratum, at the same index as
				// the stratum in stratums.
				PatientContribution contribution = new PatientContribution(unit.Patient);
				List<PatientContribution> strataContributions = new List<PatientContribution>();
				if (stratums != null)
				{
					for (int j = 0; j < stratums.Count; j++)
					{
						strataContributions.Add(new PatientContribution(unit.Patient));
					}
				}

				// Dividing populations into "patients" for supplemental data
				// Logic for aggregation rules of patients included in each of the populations (e.g. must meet denominator requirement to meet numerator)
				// will vary, as will the separation of supplemental data._
				if (unit.PatientPopulationCount > 0)
					{
						// A patient is listed in Patients only when the unit reached the initial
						// population; the later branches set flags on that same contribution
						// object.
						logicAggregate.Patients.Add(contribution);
						this.AggregateSupplementalData(logicAggregate.PatientPopulation, contribution, unit.Patient);
						// The unit's count is added rather than 1, so a patient whose result
						// reports 3 for this population raises the total by 3.
						logicAggregate.PatientPopulation.Count += unit.PatientPopulationCount;
						if (stratums != null && stratums.Count > 0)
						{
							for (int j = 0; j < stratums.Count; j++)
							{
								// ProportionStratumResults holds the stratum names this unit falls
								// into; strata not named there get nothing from this unit.
								if (unit.ProportionStratumResults.Contains(stratums[j]))
								{
									// First throws if CreateResult built no stratum container with
									// this name, so the evaluator's Stratums must not change
									// between CreateResult and Aggregate.
									StratumResultAggregate stratumAggregate = logicAggregate.StratumAggregates.First(sa => sa.Name == stratums[j]);
									stratumAggregate.PatientPopulation.Count += unit.PatientPopulationCount;
									stratumAggregate.Patients.Add(strataContributions[j]);
									// Several population branches can add the same stratum, so the
									// check keeps each name at most once in Strat.
									if (!contribution.Strat.Contains(stratums[j]))
									{
										contribution.Strat.Add(stratums[j]);
									}
								}
							}
						}
					}
					// Each population branch tests its own count independently; this method does
					// not enforce that a numerator unit was also in the denominator, so the counts
					// come exactly as the LogicResult reports them.
					if (unit.DenominatorCount > 0)
					{
						contribution.Denominator = true;
						// Population parts other than PatientPopulation are created lazily, so a
						// part that no unit ever reached stays null in the output.
						if (logicAggregate.Denominator == null)
						{
							logicAggregate.Denominator = new ResultPart();
						}
						// Demographics are tallied separately per population part, so a patient
						// who reaches both denominator and numerator is counted once in each
						// part's tallies.
						this.AggregateSupplementalData(logicAggregate.Denominator, contribution, unit.Patient);
						logicAggregate.Denominator.Count += unit.DenominatorCount;
						if (stratums != null && stratums.Count > 0)
						{
							for (int j = 0; j < stratums.Count; j++)
							{
								if (unit.ProportionStratumResults.Contains(stratums[j]))
								{
									StratumResultAggregate stratumAggregate = logicAggregate.StratumAggregates.First(sa => sa.Name == stratums[j]);
									strataContributions[j].Denominator = true;
									if (stratumAggregate.Denominator == null)
									{
										stratumAggregate.Denominator = new ResultPart();
									}
									stratumAggregate.Denominator.Count += unit.DenominatorCount;
									if (!contribution.Strat.Contains(stratums[j]))
									{
										contribution.Strat.Add(stratums[j]);
									}
								}
							}
						}
					}
					// Unlike the denominator branch, the exclusion, numerator and exception
					// branches do not add stratum names to the contribution's Strat list.
					if (unit.DenominatorExclusionCount > 0)
					{
						contribution.DenominatorExclusion = true;
						if (logicAggregate.DenominatorExclusion == null)
						{
							logicAggregate.DenominatorExclusion = new ResultPart();
						}
						this.AggregateSupplementalData(logicAggregate.DenominatorExclusion, contribution, unit.Patient);
						logicAggregate.DenominatorExclusion.Count += unit.DenominatorExclusionCount;
						if (stratums != null && stratums.Count > 0)
						{
							for (int j = 0; j < stratums.Count; j++)
							{
								if (unit.ProportionStratumResults.Contains(stratums[j]))
								{
									StratumResultAggregate stratumAggregate = logicAggregate.StratumAggregates.First(sa => sa.Name == stratums[j]);
									strataContributions[j].DenominatorExclusion = true;
									if (stratumAggregate.DenominatorExclusion == null)
									{
										stratumAggregate.DenominatorExclusion = new ResultPart();
									}
									stratumAggregate.DenominatorExclusion.Count += unit.DenominatorExclusionCount;
								}
							}
						}
					}
					if (unit.NumeratorCount > 0)
					{
						contribution.Numerator = true;
						if (logicAggregate.Numerator == null)
						{
							logicAggregate.Numerator = new ResultPart();
						}
						this.AggregateSupplementalData(logicAggregate.Numerator, contribution, unit.Patient);
						logicAggregate.Numerator.Count += unit.NumeratorCount;
						if (stratums != null && stratums.Count > 0)
						{
							for (int j = 0; j < stratums.Count; j++)
							{
								if (unit.ProportionStratumResults.Contains(stratums[j]))
								{
									StratumResultAggregate stratumAggregate = logicAggregate.StratumAggregates.First(sa => sa.Name == stratums[j]);
									strataContributions[j].Numerator = true;
									if (stratumAggregate.Numerator == null)
									{
										stratumAggregate.Numerator = new ResultPart();
									}
									stratumAggregate.Numerator.Count += unit.NumeratorCount;
								}
							}
						}
					}
					if (unit.NumeratorExclusionCount > 0)
					{
						contribution.NumeratorExclusion = true;
						if (logicAggregate.NumeratorExclusion == null)
						{
							logicAggregate.NumeratorExclusion = new ResultPart();
						}
						this.AggregateSupplementalData(logicAggregate.NumeratorExclusion, contribution, unit.Patient);
						logicAggregate.NumeratorExclusion.Count += unit.NumeratorExclusionCount;
						if (stratums != null && stratums.Count > 0)
						{
							for (int j = 0; j < stratums.Count; j++)
							{
								if (unit.ProportionStratumResults.Contains(stratums[j]))
								{
									StratumResultAggregate stratumAggregate = logicAggregate.StratumAggregates.First(sa => sa.Name == stratums[j]);
									strataContributions[j].NumeratorExclusion = true;
									if (stratumAggregate.NumeratorExclusion == null)
									{
										stratumAggregate.NumeratorExclusion = new ResultPart();
									}
									stratumAggregate.NumeratorExclusion.Count += unit.NumeratorExclusionCount;
								}
							}
						}
					}
					if (unit.DenominatorExceptionCount > 0)
					{
						contribution.DenominatorException = true;
						if (logicAggregate.DenominatorException == null)
						{
							logicAggregate.DenominatorException = new ResultPart();
						}
						this.AggregateSupplementalData(logicAggregate.DenominatorException, contribution, unit.Patient);
						logicAggregate.DenominatorException.Count += unit.DenominatorExceptionCount;
						if (stratums != null && stratums.Count > 0)
						{
							for (int j = 0; j < stratums.Count; j++)
							{
								if (unit.ProportionStratumResults.Contains(stratums[j]))
								{
									StratumResultAggregate stratumAggregate = logicAggregate.StratumAggregates.First(sa => sa.Name == stratums[j]);
									strataContributions[j].DenominatorException= true;
									if (stratumAggregate.DenominatorException == null)
									{
										stratumAggregate.DenominatorException = new ResultPart();
									}
									stratumAggregate.DenominatorException.Count += unit.DenominatorExceptionCount;
								}
							}
						}
					}
			}
		}

		/// <summary>
		/// Aggregates results into a MeasureResultAggregate of type "Ratio".
		/// </summary>
		/// <param name="aggregate">Overall MeasureResultAggregate</param>
		/// <param name="units">Evaluation results for a given patient</param>
		private void AggregateRatio(MeasureResultAggregate aggregate, List<LogicResult> units)
		{
			// Same counting scheme as the proportion path, with stratum membership still read from
			// ProportionStratumResults. In addition, numerator and denominator observations are
			// pooled through MOBS.
			for (int i = 0; i < units.Count; i++)
			{
				LogicResultAggregate logicAggregate = aggregate.Results[i];
				LogicResult unit = units[i];
				// Unlike the proportion path, there is no null test on the unit before this
				// lookup.
				List<string>? stratums = this.Evaluators.First(e => e.Name == unit.Name).Stratums;

				PatientContribution contribution = new PatientContribution(unit.Patient);
				List<PatientContribution> strataContributions = new List<PatientContribution>();
				if (stratums != null)
				{
					for (int j = 0; j < stratums.Count; j++)
					{
						strataContributions.Add(new PatientContribution(unit.Patient));
					}
				}

				// Dividing populations into "patients" for supplemental data
				// Logic for aggregation rules of patients included in each of the populations (e.g. must meet denominator requirement to meet numerator)
				// will vary, as will the separation of supplemental data.
				if (unit.PatientPopulationCount > 0)
				{
					logicAggregate.Patients.Add(contribution);
					this.AggregateSupplementalData(logicAggregate.PatientPopulation, contribution, unit.Patient);
					logicAggregate.PatientPopulation.Count += unit.PatientPopulationCount;
					if (stratums != null && stratums.Count > 0)
					{
						for (int j = 0; j < stratums.Count; j++)
						{
							if (unit.ProportionStratumResults.Contains(stratums[j]))
							{
								StratumResultAggregate stratumAggregate = logicAggregate.StratumAggregates.First(sa => sa.Name == stratums[j]);
								stratumAggregate.PatientPopulation.Count += unit.PatientPopulationCount;
								stratumAggregate.Patients.Add(strataContributions[j]);
								if (!contribution.Strat.Contains(stratums[j]))
								{
									contribution.Strat.Add(stratums[j]);
								}
							}
						}
					}
				}
				if (unit.DenominatorCount > 0)
				{
					contribution.Denominator = true;
					if (logicAggregate.Denominator == null)
					{
						logicAggregate.Denominator = new ResultPart();
					}
					this.AggregateSupplementalData(logicAggregate.Denominator, contribution, unit.Patient);
					logicAggregate.Denominator.Count += unit.DenominatorCount;
					// Called without an operator, so MOBS uses the measure-level Operator. The
					// values go into the denominator observation list.
					this.MOBS(unit.MeasureDenomObservationResults, logicAggregate, MeasureObservationType.DENOM);
					if (stratums != null && stratums.Count > 0)
					{
						for (int j = 0; j < stratums.Count; j++)
						{
							if (unit.ProportionStratumResults.Contains(stratums[j]))
							{
								StratumResultAggregate stratumAggregate = logicAggregate.StratumAggregates.First(sa => sa.Name == stratums[j]);
								strataContributions[j].Denominator = true;
								if (stratumAggregate.Denominator == null)
								{
									stratumAggregate.Denominator = new ResultPart();
								}
								stratumAggregate.Denominator.Count += unit.DenominatorCount;
								if (!contribution.Strat.Contains(stratums[j]))
								{
									contribution.Strat.Add(stratums[j]);
								}
							}
						}
					}
				}
				if (unit.DenominatorExclusionCount > 0)
				{
					contribution.DenominatorExclusion = true;
					if (logicAggregate.DenominatorExclusion == null)
					{
						logicAggregate.DenominatorExclusion = new ResultPart();
					}
					this.AggregateSupplementalData(logicAggregate.DenominatorExclusion, contribution, unit.Patient);
					logicAggregate.DenominatorExclusion.Count += unit.DenominatorExclusionCount;
					if (stratums != null && stratums.Count > 0)
					{
						for (int j = 0; j < stratums.Count; j++)
						{
							if (unit.ProportionStratumResults.Contains(stratums[j]))
							{
								StratumResultAggregate stratumAggregate = logicAggregate.StratumAggregates.First(sa => sa.Name == stratums[j]);
								strataContributions[j].DenominatorExclusion = true;
								if (stratumAggregate.DenominatorExclusion == null)
								{
									stratumAggregate.DenominatorExclusion = new ResultPart();
								}
								stratumAggregate.DenominatorExclusion.Count += unit.DenominatorExclusionCount;
							}
						}
					}
				}
				if (unit.NumeratorCount > 0)
				{
					contribution.Numerator = true;
					if (logicAggregate.Numerator == null)
					{
						logicAggregate.Numerator = new ResultPart();
					}
					this.AggregateSupplementalData(logicAggregate.Numerator, contribution, unit.Patient);
					logicAggregate.Numerator.Count += unit.NumeratorCount;
					// Numerator observations are pooled in their own list and result, separate
					// from the denominator ones.
					this.MOBS(unit.MeasureNumerObservationResults, logicAggregate, MeasureObservationType.NUMER);
					if (stratums != null && stratums.Count > 0)
					{
						for (int j = 0; j < stratums.Count; j++)
						{
							if (unit.ProportionStratumResults.Contains(stratums[j]))
							{
								StratumResultAggregate stratumAggregate = logicAggregate.StratumAggregates.First(sa => sa.Name == stratums[j]);
								strataContributions[j].Numerator = true;
								if (stratumAggregate.Numerator == null)
								{
									stratumAggregate.Numerator = new ResultPart();
								}
								stratumAggregate.Numerator.Count += unit.NumeratorCount;
							}
						}
					}
				}
				if (unit.NumeratorExclusionCount > 0)
				{
					contribution.NumeratorExclusion = true;
					if (logicAggregate.NumeratorExclusion == null)
					{
						logicAggregate.NumeratorExclusion = new ResultPart();
					}
					this.AggregateSupplementalData(logicAggregate.NumeratorExclusion, contribution, unit.Patient);
					logicAggregate.NumeratorExclusion.Count += unit.NumeratorExclusionCount;
					if (stratums != null && stratums.Count > 0)
					{
						for (int j = 0; j < stratums.Count; j++)
						{
							if (unit.ProportionStratumResults.Contains(stratums[j]))
							{
								StratumResultAggregate stratumAggregate = logicAggregate.StratumAggregates.First(sa => sa.Name == stratums[j]);
								strataContributions[j].NumeratorExclusion = true;
								if (stratumAggregate.NumeratorExclusion == null)
								{
									stratumAggregate.NumeratorExclusion = new ResultPart();
								}
								stratumAggregate.NumeratorExclusion.Count += unit.NumeratorExclusionCount;
							}
						}
					}
				}
				if (unit.DenominatorExceptionCount > 0)
				{
					contribution.DenominatorException = true;
					if (logicAggregate.DenominatorException == null)
					{
						logicAggregate.DenominatorException = new ResultPart();
					}
					this.AggregateSupplementalData(logicAggregate.DenominatorException, contribution, unit.Patient);
					logicAggregate.DenominatorException.Count += unit.DenominatorExceptionCount;
					if (stratums != null && stratums.Count > 0)
					{
						for (int j = 0; j < stratums.Count; j++)
						{
							if (unit.ProportionStratumResults.Contains(stratums[j]))
							{
								StratumResultAggregate stratumAggregate = logicAggregate.StratumAggregates.First(sa => sa.Name == stratums[j]);
								strataContributions[j].DenominatorException = true;
								if (stratumAggregate.DenominatorException == null)
								{
									stratumAggregate.DenominatorException = new ResultPart();
								}
								stratumAggregate.DenominatorException.Count += unit.DenominatorExceptionCount;
							}
						}
					}
				}
			}
		}


		/// <summary>
		/// Continuous-variable aggregation. Stratum counts are not copied from the unit's totals
		/// but read per stratum from dictionaries keyed by stratum name;
		/// VariableStratumResultsIPOP["S1"] = 2 adds 2 to stratum S1 even if PatientPopulationCount
		/// is 5.
		/// </summary>
		private void AggregateContinuousVariable(MeasureResultAggregate aggregate, List<LogicResult> units)
		{
			for (int i = 0; i < units.Count; i++)
			{
				LogicResultAggregate logicAggregate = aggregate.Results[i];
				LogicResult unit = units[i];
				List<string>? stratums = this.Evaluators.First(e => e.Name == unit.Name).Stratums;
				// The population set's own operator is passed to MOBS. When it is Unknown, MOBS
				// falls back to the measure's Operator.
				MeasureObservationOp op = this.Evaluators.First(e => e.Name == unit.Name).Operator;

				PatientContribution contribution = new PatientContribution(unit.Patient);
				List<PatientContribution> strataContributions = new List<PatientContribution>();
				if (stratums != null)
				{
					for (int j = 0; j < stratums.Count; j++)
					{
						strataContributions.Add(new PatientContribution(unit.Patient));
					}
				}

				// Dividing populations into "patients" for supplemental data
				// Logic for aggregation rules of patients included in each of the populations (e.g. must meet denominator requirement to meet numerator)
				// will vary, as will the separation of supplemental data.
				if (unit.PatientPopulationCount > 0)
				{
					logicAggregate.Patients.Add(contribution);
					this.AggregateSupplementalData(logicAggregate.PatientPopulation, contribution, unit.Patient);
					logicAggregate.PatientPopulation.Count += unit.PatientPopulationCount;
					if (stratums != null && stratums.Count > 0)
					{
						for (int j = 0; j < stratums.Count; j++)
						{
							// A stratum absent from the dictionary is skipped for this unit. Its
							// stored uint is what gets added.
							if (unit.VariableStratumResultsIPOP.ContainsKey(stratums[j]))
							{
								uint stratCount = unit.VariableStratumResultsIPOP[stratums[j]];
								StratumResultAggregate stratumAggregate = logicAggregate.StratumAggregates.First(sa => sa.Name == stratums[j]);
								stratumAggregate.Patients.Add(contribution);
								stratumAggregate.PatientPopulation.Count += stratCount;
								if (!contribution.Strat.Contains(stratums[j]))
								{
									contribution.Strat.Add(stratums[j]);
								}
							}
						}
					}
				}
				if (unit.MeasurePopulationCount > 0)
				{
					contribution.MeasurePopulation = true;
					if (logicAggregate.MeasurePopulation == null)
					{
						logicAggregate.MeasurePopulation = new ResultPart();
					}
					this.AggregateSupplementalData(logicAggregate.MeasurePopulation, contribution, unit.Patient);
					logicAggregate.MeasurePopulation.Count += unit.MeasurePopulationCount;
					// The unit's observations are appended to everything pooled for this
					// population set so far, and the summary is recomputed over the whole pool.
					this.MOBS(unit.MeasureObservationResults, logicAggregate, MeasureObservationType.MSRPL, op);
					if (stratums != null && stratums.Count > 0)
					{
						for (int j = 0; j < stratums.Count; j++)
						{
							// Measure-population stratum parts are created lazily, like the
							// overall parts.
							if (unit.VariableStratumResultsMSRPOPL.ContainsKey(stratums[j])) { 
								uint stratCount = unit.VariableStratumResultsMSRPOPL[stratums[j]];
								StratumResultAggregate stratumAggregate = logicAggregate.StratumAggregates.First(sa => sa.Name == stratums[j]);
								if (stratumAggregate.MeasurePopulation == null)
								{
									stratumAggregate.MeasurePopulation = new ResultPart();
								}
								stratumAggregate.MeasurePopulation.Count += stratCount;
								if (!contribution.Strat.Contains(stratums[j]))
								{
									contribution.Strat.Add(stratums[j]);
								}
							}
							// Per-stratum observations go into the stratum container's own list,
							// which CreateResult allocates only under continuous-variable scoring.
							// That container is then re-summarised with the same operator.
							if (unit.MeasureObservationStratumResults != null && unit.MeasureObservationStratumResults.ContainsKey(stratums[j]))
							{
								List<float> result = unit.MeasureObservationStratumResults[stratums[j]];
								StratumResultAggregate stratumAggregate = logicAggregate.StratumAggregates.First(sa => sa.Name == stratums[j]);
								this.MOBS(result, stratumAggregate, MeasureObservationType.MSRPL, op);
							}
						}
					}
				}
				// Exclusion counts for strata again come from a per-stratum dictionary, not from
				// MeasurePopulationExclusionCount.
				if (unit.MeasurePopulationExclusionCount > 0)
				{
					contribution.MeasurePopulationExclusion = true;
					if (logicAggregate.MeasurePopulationExclusion == null)
					{
						logicAggregate.MeasurePopulationExclusion = new ResultPart();
					}
					this.AggregateSupplementalData(logicAggregate.MeasurePopulationExclusion, contribution, unit.Patient);
					logicAggregate.MeasurePopulationExclusion.Count += unit.MeasurePopulationExclusionCount;
					if (stratums != null && stratums.Count > 0)
					{
						for (int j = 0; j < stratums.Count; j++)
						{
							if (unit.VariableStratumResultsMSRPOPLEX.ContainsKey(stratums[j]))
							{
								uint stratCount = unit.VariableStratumResultsMSRPOPLEX[stratums[j]];
								StratumResultAggregate stratumAggregate = logicAggregate.StratumAggregates.First(sa => sa.Name == stratums[j]);
								stratumAggregate.MeasurePopulationExclusion.Count += stratCount;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Folds one unit's observations into an aggregate's running list for the chosen
		/// observation type, recomputes the summary over all values gathered so far, and writes it
		/// back. The write-back is needed because the float result is read into a local copy. Null
		/// or empty input leaves the aggregate untouched.
		/// </summary>
		private void MOBS(List<float> unit, ResultAggregateBase aggregate, MeasureObservationType observationType = MeasureObservationType.MSRPL, MeasureObservationOp op = MeasureObservationOp.Unknown)
		{
			if (unit == null || unit.Count <= 0) return;
			// A population set's own operator, where it has one, takes the place of the measure's.
			if (op == MeasureObservationOp.Unknown) op = this.Operator;

			List<float>? measureObs = new List<float>();
			float measureObsResult;

			// Selects the list and current summary for the observation type. The list is the
			// aggregate's own instance, so AddRange below grows the stored pool directly.
			switch(observationType)
			{
				case MeasureObservationType.MSRPL:
					measureObs = aggregate.MeasureObservations;
					measureObsResult = aggregate.MeasureObservationResult;
					break;
				case MeasureObservationType.NUMER:
					measureObs = aggregate.MeasureNumerObservations;
					measureObsResult = aggregate.MeasureNumerObservationResult;
					break;
				case MeasureObservationType.DENOM:
					measureObs = aggregate.MeasureDenomObservations;
					measureObsResult = aggregate.MeasureDenomObservationResult;
					break;
				default:
					measureObs = aggregate.MeasureObservations;
					measureObsResult = aggregate.MeasureObservationResult;
					return;
			}

			

			// The median is taken over the full pool after sorting. Pool [1,3] plus new [2,8]
			// becomes [1,2,3,8]; the count of 4 is even, so secondIndex is 2 and the result is
			// 0.5*(2+3) = 2.5. An odd pool [1,2,3] gives index 1 and a result of 2.
			if (op == MeasureObservationOp.Median)
			{
				unit.Sort();
				measureObs.AddRange(unit);
				measureObs.Sort();
				if (measureObs.Count % 2 == 0)
				{
					int secondIndex = measureObs.Count / 2;
					measureObsResult = 0.5f * (measureObs[secondIndex] + measureObs[secondIndex - 1]);
				}
				else
				{
					int index = measureObs.Count / 2;
					measureObsResult = measureObs[index];
				}
			}
			else if (op == MeasureObservationOp.Average)
			{
				measureObs.AddRange(unit);
				// The average covers every pooled value, not the average of per-patient averages:
				// pool [2,4] plus new [6] gives 4.
				measureObsResult = measureObs.Average();
			}
			else if (op == MeasureObservationOp.Sum)
			{
				measureObs.AddRange(unit);
				measureObsResult = measureObs.Sum();
			}
			else if (op == MeasureObservationOp.Count)
			{
				measureObs.AddRange(unit);
				// Count is the number of pooled observation values, which can differ from the
				// number of patients.
				measureObsResult = measureObs.Count;
			}

			// Writes the recomputed summary back to the matching field. If the operator matched
			// none of the four branches, nothing was appended and the previous summary is written
			// back unchanged.
			switch(observationType)
			{
				case MeasureObservationType.MSRPL:
					aggregate.MeasureObservationResult = measureObsResult;
					break;
				case MeasureObservationType.NUMER:
					aggregate.MeasureNumerObservationResult = measureObsResult;
					break;
				case MeasureObservationType.DENOM:
					aggregate.MeasureDenomObservationResult = measureObsResult;
					break;
			}
		}

		/// <summary>
		/// Aggregates supplemental data into results.
		/// </summary>
		/// <param name="result">Log results</param>
		/// <param name="patientContrib">Subset of patients included in given results</param>
		/// <param name="patientRef">Single patient evaluated</param>
		private void AggregateSupplementalData(ResultPart result, PatientContribution patientContrib, PatientRef patientRef)
		{
			// Adds one patient to the part's demographic tallies, keyed by code. A null or empty
			// gender code is tallied under "UN", so no patient is dropped from the gender totals.
			string gender = patientRef.AdministrativeGenderCode;

			if (string.IsNullOrEmpty(gender))
			{
				gender = "UN";
			}
			// Read-then-write on the dictionary so the first occurrence of a code starts at 1
			// instead of throwing KeyNotFoundException.
			if (result.Genders.ContainsKey(gender))
			{
				result.Genders[gender] = result.Genders[gender] + 1;
			}
			else
			{
				result.Genders[gender] = 1;
			}

			string race = patientRef.RaceCode;

			if (string.IsNullOrEmpty(race))
			{
				race = "1002-5"; // decline to specify by default
			}
			if (result.Races.ContainsKey(race))
			{
				result.Races[race] = result.Races[race] + 1;
			}
			else
			{
				result.Races[race] = 1;
			}

			string ethnicity = patientRef.EthnicGroupCode;

			if (string.IsNullOrEmpty(ethnicity))
			{
				ethnicity = "2186-5"; // decline to specify by default
			}
			if (result.Ethnicities.ContainsKey(ethnicity))
			{
				result.Ethnicities[ethnicity] = result.Ethnicities[ethnicity] + 1;
			}
			else
			{
				result.Ethnicities[ethnicity] = 1;
			}


			// Payer is optional: a patient with no payers adds to the other tallies but not to
			// Payers.
			if (patientRef.Payers != null && patientRef.Payers.Count > 0)
			{
				// Only the first payer's activity code is counted, so a patient with several
				// payers adds exactly one payer entry.
				string payerCode = patientRef.Payers[0].ActivityCode.Code;

				if (result.Payers.ContainsKey(payerCode))
				{
					result.Payers[payerCode] = result.Payers[payerCode] + 1;
				}
				else
				{
					result.Payers[payerCode] = 1;
				}
			}
		}

		/// <summary>
		/// Creates a MeasureResultAggregate hierarchical container to store results.
		/// </summary>
		/// <returns>MeasureResultAggregate hierarchical container to store results</returns>
		public MeasureResultAggregate CreateResult()
		{
			// Must be called before Aggregate, whose indexing and name lookups depend on this
			// layout. The container carries the measure id and one LogicResultAggregate per
			// evaluator, in registration order.
			MeasureResultAggregate result = new MeasureResultAggregate()
			{
				MeasureId = this.MeasureId
			};
			// The argument is only an initial capacity; the list starts empty and is filled by the
			// loop below.
			result.Results = new List<LogicResultAggregate>(this.Evaluators.Count);
			for (int i = 0; i < this.Evaluators.Count; i++)
			{
				LogicEvaluator evaluator = this.Evaluators[i];
				LogicResultAggregate logicAggregate = new LogicResultAggregate
				{
					Name = evaluator.Name
				}; 

				// Observation lists are allocated only for the scoring types that pool
				// observations: a single list for continuous variable, and separate numerator and
				// denominator lists for Ratio.
				if (this.Scoring == MeasureScoring.ContinuousVariable)
				{
					logicAggregate.MeasureObservations = new List<float>();
				}
				else if (this.Scoring == MeasureScoring.Ratio)
				{
					logicAggregate.MeasureDenomObservations = new List<float>();
					logicAggregate.MeasureNumerObservations = new List<float>();
				}

				// One stratum container is created per stratum name, in the evaluator's order. The
				// aggregation methods later find these by name, which is why Validate rejects
				// duplicate stratum names.
				if (evaluator.Stratums != null && evaluator.Stratums.Count > 0)
				{
					logicAggregate.StratumAggregates = new List<StratumResultAggregate>();
					for (int j = 0; j < evaluator.Stratums.Count; j++)
					{
						StratumResultAggregate stratumAggregate = new StratumResultAggregate
						{
							Name = evaluator.Stratums[j]
						};

						// Stratum observation lists exist only under continuous-variable scoring,
						// the only path that passes a stratum container to MOBS.
						if (this.Scoring == MeasureScoring.ContinuousVariable)
						{
							stratumAggregate.MeasureObservations = new List<float>();
						}
						logicAggregate.StratumAggregates.Add(stratumAggregate);
					}
				}
				result.Results.Add(logicAggregate);
			}
			return result;
		}

	}
}
