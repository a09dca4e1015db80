using Cqm.Models.Core;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Population1    "Population1"    "Initial Patient Population"   
    /// </summary>
    public class CMS72v11Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// This is a proportion measure scored per episode, with a single population
        /// evaluator.
        /// </summary>
        public CMS72v11Evaluator()
        {
            MeasureId = "CMS72v11";
            Scoring = MeasureScoring.Proportion;
            Subject = MeasureSubject.Episode;
            AddLogic(new CMS72v11Population1Evaluator());
        }
    }
}
