/*
 * Registers measure CMS145v12 as a patient-based proportion measure whose logic comes from two
 * population evaluators, added in this order.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS145v12Evaluator : MeasureEvaluator
    {
        public CMS145v12Evaluator() 
        {
            MeasureId = "CMS145v12";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS145v12Population1Evaluator());
            AddLogic(new CMS145v12Population2Evaluator());
        }
    }
}
