/*
 * Defines measure CMS155v11 as a patient-based proportion measure made of three logic evaluators,
 * added as Population1, Population2 and Population3 in that order.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EP {
	public class CMS155v11Evaluator : MeasureEvaluator {
		public CMS155v11Evaluator() : base() {
			MeasureId = "CMS155v11";
			Subject = MeasureSubject.Patient;
			Scoring = MeasureScoring.Proportion;

			AddLogic(new CMS155v11Numerator1Evaluator());
			AddLogic(new CMS155v11Numerator2Evaluator());
			AddLogic(new CMS155v11Numerator3Evaluator());
		}
	}
}
