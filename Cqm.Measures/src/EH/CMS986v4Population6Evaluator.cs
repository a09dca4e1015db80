using Cqm.Models.Qrda;
using Cqm.Models.Core;

namespace Cqm.Measures.EH;

/// <summary>
/// Population6 Evaluator
/// </summary>
public class CMS986v4Population6Evaluator : CMS986v4PopulationBase
{
	/// <summary>
	/// Create a new instance of CMS986v4Population6Evaluator
	/// </summary>
	public CMS986v4Population6Evaluator() : base()
	{
		Name = "Population6";
		// Average aggregates the per-encounter percentages recorded below.
		Operator = MeasureObservationOp.Average;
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
		var msr = new List<float>();
		foreach (var encounterRef in Query.InitialPopulation)
		{
			float total = Query.MeasureObservation1(encounterRef) + Query.MeasureObservation2(encounterRef) + Query.MeasureObservation3(encounterRef) + Query.MeasureObservation4(encounterRef);               
			// Defaults to all four components. The branches below only lower it, to 1 or 2, so it
			// is never zero.
			var divisor = 4f;
			
			// A not-at-risk screening result without a dietitian referral scores against one
			// component only. For example, a total of 1 gives 100.
			if (Query.EncounterWithMalnutritionScreeningNotAtRiskResult.Contains(encounterRef) && !Query.EncounterWithHospitalDietitianReferral.Contains(encounterRef))
				divisor = 1;
            else if ((Query.EncounterWithMalnutritionScreeningAtRiskResult.Contains(encounterRef) || Query.EncounterWithHospitalDietitianReferral.Contains(encounterRef)) && 
                    (Query.EncounterWithNutritionAssessmentStatusNotOrMildlyMalnourished.Contains(encounterRef) || !Query.EncounterWithNutritionAssessmentAndIdentifiedStatus.Contains(encounterRef)))
				divisor = 2;

			// Percentage of the applicable components. For example, a total of 3 over divisor 4
			// gives 75, and a total of 1 over divisor 2 gives 50.
			var score = (total / divisor) * 100;
			msr.Add(score);
		}
		res.SetMeasureObservationResult(msr);
	}
}
