/*
 * Registers a proportion-scored, episode-subject measure under the id CMS9v10 and adds one
 * population logic evaluator in its constructor.
 */
namespace Cqm.Measures.EH
{
    public class CMS9v10Evaluator : MeasureEvaluator
    {
        public CMS9v10Evaluator() : base()
        {
            MeasureId = "CMS9v10";
            Scoring = Models.Core.MeasureScoring.Proportion;
            Subject = Models.Core.MeasureSubject.Episode;
            AddLogic(new CMS9v10Population1Evaluator());
        }
    }
}
