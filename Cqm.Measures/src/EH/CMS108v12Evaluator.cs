using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Registers the proportion measure with an episode subject.
    /// </summary>
    public class CMS108v12Evaluator : MeasureEvaluator 
    {
        public CMS108v12Evaluator()
        {
            MeasureId = "CMS108v12";
            Scoring = MeasureScoring.Proportion;
            Subject = MeasureSubject.Episode;

            this.AddLogic(new CMS108v12Population1Evaluator());
        }
    }
}
