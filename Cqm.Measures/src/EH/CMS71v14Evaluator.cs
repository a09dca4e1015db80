/*
 * Sets up the CMS71v14 measure as a proportion scored per episode, using a single population logic
 * evaluator.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EH
{
    public class CMS71v14Evaluator : MeasureEvaluator
    {
        public CMS71v14Evaluator()
        {
            MeasureId = @"CMS71v14";
            Scoring = MeasureScoring.Proportion;
            Subject = MeasureSubject.Episode;
            AddLogic(new CMS71v14Population1Evaluator());
        }
    }
}
