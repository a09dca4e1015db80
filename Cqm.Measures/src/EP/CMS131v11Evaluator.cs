/*
 * Registers CMS131v11 as a patient-level proportion measure with the Population1 evaluator as its
 * only logic.
 */
using Cqm.Models.Core;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
	public class CMS131v11Evaluator : MeasureEvaluator
	{
		public CMS131v11Evaluator() : base()
		{
			this.MeasureId = "CMS131v11";
			this.Subject = MeasureSubject.Patient;
			this.Scoring = MeasureScoring.Proportion;

			// Evaluators

			// Population Critieria (1-137) > Initial Population > Population 1
			this.AddLogic(new CMS131v11Population1Evaluator());
		}
	}
}
