using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Proportion measure for hospital encounters, evaluated by a single population
    /// evaluator.
    /// </summary>
    public class CMS506v7Evaluator : MeasureEvaluator
    {
        public CMS506v7Evaluator()
        {
            MeasureId = "CMS506v7";
            Scoring = MeasureScoring.Proportion;
            Subject = MeasureSubject.Episode;

            AddLogic(new CMS506v7Population1Evaluator());
        }
    }
}
