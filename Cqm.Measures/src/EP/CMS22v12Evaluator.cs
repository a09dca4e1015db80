/*
 * Sets up measure CMS22v12 as an episode-based proportion measure and registers one population
 * logic evaluator.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP;

public class CMS22v12Evaluator : MeasureEvaluator
{
    public CMS22v12Evaluator()
    {
        MeasureId = "CMS22v12";
        Subject = MeasureSubject.Episode;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS22v12Population1Evaluator());
    }
}
