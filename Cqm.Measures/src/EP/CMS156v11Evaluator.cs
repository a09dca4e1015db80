/*
 * Defines measure CMS156v11 as a patient-based proportion measure built from three numerator
 * evaluators, which are registered in the order they are added.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EP {
	public class CMS156v11Evaluator : MeasureEvaluator {
		public CMS156v11Evaluator() : base() {
			MeasureId = "CMS156v11";
			Subject = MeasureSubject.Patient;
			Scoring = MeasureScoring.Proportion;
            
			AddLogic(new CMS156v11Numerator1Evaluator());
			AddLogic(new CMS156v11Numerator2Evaluator());
			AddLogic(new CMS156v11Numerator3Evaluator());
		}
	}
}
