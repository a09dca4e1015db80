/*
 * Registers CMS71v13 as an episode-based proportion measure, passing its population logic to a
 * single CMS71v13Population1Evaluator.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Machine Aligned: True
    /// </summary>
    public class CMS71v13Evaluator : MeasureEvaluator
    {
        public CMS71v13Evaluator()
        {
            MeasureId = "CMS71v13";
            Scoring = MeasureScoring.Proportion;
            Subject = MeasureSubject.Episode;
            AddLogic(new CMS71v13Population1Evaluator());
        }
    }
}
