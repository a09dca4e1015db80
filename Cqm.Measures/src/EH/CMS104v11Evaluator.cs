/*
 * Defines measure CMS104v11 as a proportion measure scored per episode, whose single population
 * logic is CMS104v11Population1Evaluator.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EH;

public class CMS104v11Evaluator : MeasureEvaluator
{
        public CMS104v11Evaluator()
        {
                MeasureId = "CMS104v11";
                Scoring = MeasureScoring.Proportion;
                Subject = MeasureSubject.Episode;
                AddLogic(new CMS104v11Population1Evaluator());
        }
}
