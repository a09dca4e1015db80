using Cqm.Models.Core;

namespace Cqm.Measures.EH 
{
    /// <summary>
    /// A proportion measure scored per episode, with a single population evaluator registered.
    /// </summary>
    public class CMS9v11Evaluator : MeasureEvaluator
    {
        public CMS9v11Evaluator()
        {
            MeasureId = "CMS9v11";
            Scoring = MeasureScoring.Proportion;
            Subject = MeasureSubject.Episode;
            AddLogic(new CMS9v11Population1Evaluator());
        }
    }
}
