using Cqm.Measures.Attributes;
using Cqm.Models.Core;

namespace Cqm.Measures.EH
{
    [MeasureIds("CMS72v13")]
    [MeasureScoring(MeasureScoring.Proportion)]
    [MeasureSubjects(MeasureSubject.Episode)]
    public class CMS72v13Evaluator : MeasureEvaluator
    {
        public CMS72v13Evaluator()
        {
            MeasureId = "CMS72v13";
            Scoring = MeasureScoring.Proportion;
            Subject = MeasureSubject.Episode;
            // Cohort measure with one population, counting per patient; its logic comes from the
            // registered population evaluator.
            AddLogic(new CMS72v13Population1Evaluator());
        }
    }
}
