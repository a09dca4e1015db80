/*
 * Registers measure CMS117v13 as an episode-based proportion measure whose single population is
 * computed by CMS117v13Population1Evaluator.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS117v13Evaluator : MeasureEvaluator
    {
        public CMS117v13Evaluator()
        {
            MeasureId = "CMS117v13";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.Proportion;

            AddLogic(new CMS117v13Population1Evaluator());
        }
    }
}
