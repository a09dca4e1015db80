using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// CMS177v13Evaluator evaluates CMS177v13.
    /// </summary>
    public class CMS177v13Evaluator : MeasureEvaluator
    {
        public CMS177v13Evaluator()
        {
            // This id identifies the measure; it is an encounter-based proportion measure with a
            // single population.
            MeasureId = "CMS177v13";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS177v13Population1Evaluator());
        }
    }
}
