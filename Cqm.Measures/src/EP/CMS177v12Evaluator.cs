using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// CMS177v12Evaluator evaluates CMS177v12, an encounter-based proportion measure with a single
    /// population.
    /// </summary>
    public class CMS177v12Evaluator : MeasureEvaluator
    {
        public CMS177v12Evaluator()
        {
            MeasureId = "CMS177v12";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS177v12Population1Evaluator());
        }
    }
}
