using Cqm.Models.Core;

namespace Cqm.Measures.EH;

/// <summary>
/// Proportion measure scored per episode, evaluated through a single population logic.
/// </summary>
public class CMS1028v2Evaluator : MeasureEvaluator
{
    public CMS1028v2Evaluator()
    {
        MeasureId = "CMS1028v2";
        Scoring = MeasureScoring.Proportion;
        Subject = MeasureSubject.Episode;

        AddLogic(new CMS1028v2Population1Evaluator());
    }
}
