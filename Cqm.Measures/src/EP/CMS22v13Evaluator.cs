using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// CMS22v13Evaluator evaluates CMS22v13.
    /// </summary>
    public class CMS22v13Evaluator : MeasureEvaluator
    {
        public CMS22v13Evaluator()
        {
            // This id identifies the measure; it is an episode-based (per visit) proportion measure with a
            // single population.
            MeasureId = "CMS22v13";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS22v13Population1Evaluator());
        }
    }
}
