
namespace Cqm.Measures.EH
{
    /// <summary>
    /// Registers an episode-subject proportion measure with a single logic evaluator. It produces the
    /// patient population, the exclusion and the numerator counts per stay.
    /// </summary>
    public class CMS1028v1Evaluator : MeasureEvaluator
    {
        public CMS1028v1Evaluator()
        {
            MeasureId = "CMS1028v1";
            Scoring = Cqm.Models.Core.MeasureScoring.Proportion;
            Subject = Cqm.Models.Core.MeasureSubject.Episode;
            AddLogic(new CMS1028v1Population1Evaluator());
        }
    }
}
