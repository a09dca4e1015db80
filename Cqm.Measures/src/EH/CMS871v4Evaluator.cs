using Cqm.Models.Core;

namespace Cqm.Measures.EH;

/// <summary>
/// Ratio measure over episodes; their observations are summed, with one population logic
/// registered.
/// </summary>
public class CMS871v4Evaluator : MeasureEvaluator
{
    public CMS871v4Evaluator()
    {
        MeasureId = "CMS871v4";
        Subject = MeasureSubject.Episode;
        Scoring = MeasureScoring.Ratio;
        Operator = MeasureObservationOp.Sum;
        AddLogic(new CMS871v4Population1Evaluator());
    }
}
