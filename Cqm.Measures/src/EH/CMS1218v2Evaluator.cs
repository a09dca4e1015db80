using Cqm.Models.Core;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Main evaluator for CMS1218v2
    /// </summary>
    public class CMS1218v2Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// Fixes the measure's identity, per-episode subject and proportion scoring at construction,
        /// then attaches its single population logic.
        /// </summary>
        public CMS1218v2Evaluator()
        {
            MeasureId = "CMS1218v2";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.Proportion;
            // Only one population evaluator is attached, so all population results come from it.
            AddLogic(new CMS1218v2Population1Evaluator());
        }
    }
}
