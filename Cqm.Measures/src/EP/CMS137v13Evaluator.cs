/*
 * Registers the CMS137v13 measure as a patient-based proportion measure evaluated by its two
 * population evaluators.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS137v13Evaluator : MeasureEvaluator
    {
        public CMS137v13Evaluator()
        {
            MeasureId = "CMS137v13";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;

            AddLogic(new CMS137v13Population1Evaluator());
            AddLogic(new CMS137v13Population2Evaluator());
        }
    }
}
