/*
 * Sets up the CMS832v3 evaluator as an episode-based proportion measure, then registers a
 * population logic evaluator.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EH
{
    public class CMS832v3Evaluator : MeasureEvaluator
    {
        public CMS832v3Evaluator()
        {
            MeasureId = "CMS832v3";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.Proportion;

            AddLogic(new CMS832v3Population1Evaluator());
        }
    }
}
