using Cqm.Models.Core;

namespace Cqm.Measures.EH 
{
    /// <summary>
    /// A ratio measure scored per individual, with a single population evaluator registered.
    /// </summary>
    public class CMS9v11Evaluator : MeasureEvaluator
    {
        public CMS9v11Evaluator()
        {
            MeasureId = "CMS9v11";
            Scoring = MeasureScoring.RATIO;
            Subject = MeasureSubject.Individual;
            AddLogic(new CMS9v11Population1Evaluator());
        }
    }
}
