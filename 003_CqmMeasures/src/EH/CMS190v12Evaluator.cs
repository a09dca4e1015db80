using Cqm.Models.Core;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Evaluator for measure CMS190v12: patient-based, ratio-scored, with one population logic
    /// component.
    /// </summary>
    public class CMS190v12Evaluator : MeasureEvaluator
	{
		public CMS190v12Evaluator()
			: base()
		{
			MeasureId = "CMS190v12";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.Proportion;
            // The single logic component decides which patients count toward this measure.
            AddLogic(new CMS190v12Population1Evaluator());
        }
    }
}
