/*
 * Sets up the CMS190v13 evaluator as an eligible-hospital proportion measure with one population
 * evaluator.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EH
{
    public class CMS190v13Evaluator : MeasureEvaluator
    {
        public CMS190v13Evaluator()
        {
            MeasureId = "CMS190v13";
            Subject = MeasureSubject.Eligible_Hospital;
            Scoring = MeasureScoring.PROPORTION;
            
            // This is the only logic added in this constructor.
            AddLogic(new CMS190v13Population1Evaluator());
        }
    }
}
