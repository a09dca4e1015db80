/*
 * Sets up the CMS986v4 measure as an episode-based, continuous-variable measure with a sum
 * operator, and registers six population evaluators.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EH;

/// <summary>
/// Evaluate CMS986v4MeasureEvaluator
/// </summary>
public class CMS986v4Evaluator : MeasureEvaluator
{
	/// <summary>
	/// New instance of the CMS986v4
	/// </summary>
	public CMS986v4Evaluator() : base()
	{
		MeasureId = "CMS986v4";
		Subject = MeasureSubject.Episode;
		Scoring = MeasureScoring.ContinuousVariable;
		Operator = MeasureObservationOp.Sum;
		// Populations 1–4 each report one observation. Populations 5 and 6 add those same four
		// observations for each encounter, so changing one query changes all of them.
		AddLogic(new CMS986v4Population1Evaluator());
		AddLogic(new CMS986v4Population2Evaluator());
		AddLogic(new CMS986v4Population3Evaluator());
		AddLogic(new CMS986v4Population4Evaluator());
		AddLogic(new CMS986v4Population5Evaluator());
		AddLogic(new CMS986v4Population6Evaluator());
	}
}
