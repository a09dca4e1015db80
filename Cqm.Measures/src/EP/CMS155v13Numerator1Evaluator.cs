/*
 * Counts a patient in the first numerator only when BMI percentile, height and weight findings all
 * start during the period with a recorded result, using the query that PatientPopulation built.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP;

public class CMS155v13Numerator1Evaluator : CMS155v13EvaluatorBase
{
	public CMS155v13Numerator1Evaluator()
	{
		Name = "Population1";
	}
	public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		if (Query.BmiPercentileInPeriod.Count > 0
			&& Query.HeightInMeasurementPeriod.Count > 0
			&& Query.WeightInMeasurementPeriod.Count > 0)
		{
			result.SetNumerator(1);
		}
	}
}
