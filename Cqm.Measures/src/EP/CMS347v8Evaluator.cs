/*
 * Sets up a proportion-scored measure evaluated per patient, with a fixed measure identifier and
 * four population logic components.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS347v8Evaluator : MeasureEvaluator
    {
        public CMS347v8Evaluator()
        {
            MeasureId = "CMS347v8";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
            // The four population evaluators are registered one per call, in numeric order.
            AddLogic(new CMS347v8Population1Evaluator());
            AddLogic(new CMS347v8Population2Evaluator());
            AddLogic(new CMS347v8Population3Evaluator());
            AddLogic(new CMS347v8Population4Evaluator());
        }
    }
}
