using Cqm.Models.Core;

namespace Cqm.Measures.EP;
public class CMS156v13Evaluator : MeasureEvaluator
{
	/// <summary>
	/// The evaluators are scored per patient as a proportion. Each AddLogic call registers one
	/// separate population.
	/// </summary>
	public CMS156v13Evaluator()
	{
		MeasureId = "CMS156v13";
		Subject = MeasureSubject.Patient;
		Scoring = MeasureScoring.Proportion;

		AddLogic(new CMS156v13Numerator1Evaluator());
		AddLogic(new CMS156v13Numerator2Evaluator());
		AddLogic(new CMS156v13Numerator3Evaluator());
	}
}
