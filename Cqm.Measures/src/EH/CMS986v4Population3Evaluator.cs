using Cqm.Models.Core;

namespace Cqm.Measures.EH;

/// <summary>
/// Population3 Evaluator
/// </summary>
public class CMS986v4Population3Evaluator : CMS986v4PopulationBase
{
	/// <summary>
	/// Create a new instance of CMS986v4Population3Evaluator
	/// </summary>
	public CMS986v4Population3Evaluator() : base()
	{
		// Component three of four. Sum aggregates this value with the other component
		// observations.
		Name = "Population3";
		Operator = MeasureObservationOp.Sum;
	}

	/// <summary>
	/// Calculate MeasureObservation
	/// </summary>
	/// <param name="subject">MeasureSubject being evaluated.</param>
	/// <param name="patient">PatientRoot describing patient being evaluated.</param>
	/// <param name="period">Measurement period for evaluation.</param>
	/// <param name="result">Result to update with evaluation results.</param>
	public override void MeasureObservation(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		var res = result;
		// Takes the overload with no encounter argument, so exactly one value is recorded rather
		// than one per encounter.
		var observation1 = Query.MeasureObservation3();
		// Wrapped as a one-element list because the result setter takes a list.
		var msr = new List<float>() { observation1 };
		res.SetMeasureObservationResult(msr);
	}
}
