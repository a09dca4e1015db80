/*
 * Defines measure CMS22v10 as a proportion measure over episodes, evaluated by a single population
 * logic.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP;

public class CMS22v10Evaluator : MeasureEvaluator
{
    public CMS22v10Evaluator()
    {
        MeasureId = "CMS22v10";
        Subject = MeasureSubject.Episode;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS22v10Population1Evaluator());
    }
}
