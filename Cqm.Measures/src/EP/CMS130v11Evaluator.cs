/*
 * Registers CMS130v11 as a patient-level proportion measure whose only logic is the Population1
 * evaluator.
 */
using Cqm.Models.Core;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
	public class CMS130v11Evaluator : MeasureEvaluator
	{
		public CMS130v11Evaluator() : base()
		{
			this.MeasureId = "CMS130v11";
			this.Subject = MeasureSubject.Patient;
			this.Scoring = MeasureScoring.Proportion;

			// Evaluators

			// Population Critieria (1-1) > Initial Population > Population 1
			this.AddLogic(new CMS130v11Population1Evaluator());
		}
	}
}
