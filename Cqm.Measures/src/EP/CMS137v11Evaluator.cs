using Cqm.Models.Core;
using Cqm.Measures.Utils;


namespace Cqm.Measures.EP
{
	/// <summary>
	/// Registers CMS137v11 with two populations, each evaluated by its own logic class.
	/// </summary>
	public class CMS137v11Evaluator : MeasureEvaluator
	{
		public CMS137v11Evaluator() : base()
		{
			this.MeasureId = "CMS137v11";
			this.Subject = MeasureSubject.Patient;
			this.Scoring = MeasureScoring.Proportion;

			// Evaluators

			// Population Critieria (1-1) > Initial Population > Population 1
			this.AddLogic(new CMS137v11Population1Evaluator());

			// Population Critieria (1-1) > Initial Population > Population 2
			this.AddLogic(new CMS137v11Population2Evaluator());
		}
	}
}
