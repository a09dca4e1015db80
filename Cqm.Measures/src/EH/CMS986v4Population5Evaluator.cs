using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH;

/// <summary>
/// Population5 Evaluator
/// </summary>
public class CMS986v4Population5Evaluator : CMS986v4PopulationBase
{
	/// <summary>
	/// Create a new instance of CMS986v4Population5Evaluator
	/// </summary>
	public CMS986v4Population5Evaluator() : base()
	{
		Name = "Population5";
		// Count aggregates here, unlike the Sum used by the four component populations.
		Operator = MeasureObservationOp.Count;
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
		// One entry per initial-population encounter. An empty population leaves the list empty.
		var msr = new List<float>();
		foreach (var encounterRef in Query.InitialPopulation)
		{
			// Per-encounter total of the four components. For example, components 1, 0, 1 and 1
			// give 3.
			msr.Add(Query.MeasureObservation1(encounterRef) + Query.MeasureObservation2(encounterRef) + Query.MeasureObservation3(encounterRef) + Query.MeasureObservation4(encounterRef));
		}
		result.SetMeasureObservationResult(msr);
	}
}
