/*
 * Configures measure CMS1028v3 as an episode-scored proportion measure whose logic comes from two
 * population evaluators, registered in the order shown.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EH
{
    public class CMS1028v3Evaluator : MeasureEvaluator
    {
        public CMS1028v3Evaluator()
        {
            MeasureId = "CMS1028v3";
            Scoring = MeasureScoring.Proportion;
            Subject = MeasureSubject.Episode;
            AddLogic(new CMS1028v3Population1Evaluator());
            AddLogic(new CMS1028v3Population2Evaluator());
        }
    }
}
