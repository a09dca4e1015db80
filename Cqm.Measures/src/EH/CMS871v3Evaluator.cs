using Cqm.Models.Core;

namespace Cqm.Measures.EH
{
    public class CMS871v3Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// This is an episode-based ratio measure whose per-encounter observations are summed.
        /// </summary>
        public CMS871v3Evaluator()
        {
            MeasureId = "CMS871v3";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.Ratio;
            Operator = MeasureObservationOp.Sum;
            AddLogic(new CMS871v3Population1Evaluator());
        }
    }
}
