/*
 * Registers CMS819v2 as an episode-based proportion measure whose single population logic is
 * CMS819v2Population1Evaluator.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH
{
    public class CMS819v2Evaluator : MeasureEvaluator
    {
        public CMS819v2Evaluator()
        {
            MeasureId = "CMS819v2";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS819v2Population1Evaluator());
        }
    }
}
