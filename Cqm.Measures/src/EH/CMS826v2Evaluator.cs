/*
 * Sets up CMS826v2 as a patient-based proportion measure whose logic comes from a single
 * population evaluator.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EH
{
    public class CMS826v2Evaluator : MeasureEvaluator
    {
        public CMS826v2Evaluator() : base()
        {
            MeasureId = "CMS826v2";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS826v2Population1Evaluator());
        }
    }
}
