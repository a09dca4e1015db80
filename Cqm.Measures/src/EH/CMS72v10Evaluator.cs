/*
 * Defines measure CMS72v10 as an episode-based proportion measure with one population evaluator.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
namespace Cqm.Measures.EH;
public class CMS72v10Evaluator : MeasureEvaluator
{
	public CMS72v10Evaluator()
	{
		MeasureId = "CMS72v10";
		Scoring = MeasureScoring.Proportion;
		Subject = MeasureSubject.Episode;
		AddLogic(new CMS72v10Population1Evaluator());
	}
}
