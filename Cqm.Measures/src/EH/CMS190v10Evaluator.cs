/*
 * Declares an episode-based, rate-proportion measure evaluator by its measure id and registers a
 * single population logic evaluator for it.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH
{
    public class CMS190v10Evaluator : MeasureEvaluator
    {
        public CMS190v10Evaluator()
        {
            MeasureId = "CMS190v10";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.RateProportion;
            
            AddLogic(new CMS190v10Population1Evaluator());
        }
    }
}
