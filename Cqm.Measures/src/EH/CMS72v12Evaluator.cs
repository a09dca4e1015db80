using Cqm.Models.Core;

namespace Cqm.Measures.EH {
	/// <summary>
	/// Proportion measure scored per episode of care, with its logic supplied by a single population
	/// evaluator.
	/// </summary>
	public class CMS72v12Evaluator : MeasureEvaluator {

		public CMS72v12Evaluator() : base() {
            MeasureId = "CMS72v12";
            
            Scoring = MeasureScoring.Proportion;
            Subject = MeasureSubject.Episode;

			AddLogic(new CMS72v12Population1Evaluator());
		}
	}
}
