/*
 * Configures CMS986v2 as an episode-based, continuous-variable measure whose observations are
 * combined with Sum. It registers six population logic objects, in order, through AddLogic, for
 * the base MeasureEvaluator to run.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;

using Cqm.Measures.Utils;

namespace Cqm.Measures.EH;

public class CMS986v2Evaluator : MeasureEvaluator
{
	public CMS986v2Evaluator() : base() {
		MeasureId = "CMS986v2";
		Subject = MeasureSubject.Episode;
		Scoring = MeasureScoring.ContinuousVariable;
        Operator = MeasureObservationOp.Sum;
		AddLogic(new CMS986v2Population1Evaluator());
		AddLogic(new CMS986v2Population2Evaluator());
		AddLogic(new CMS986v2Population3Evaluator());
		AddLogic(new CMS986v2Population4Evaluator());
		AddLogic(new CMS986v2Population5Evaluator());
		AddLogic(new CMS986v2Population6Evaluator());
	}
}
