using Cqm.Measures.IH;
using Cqm.Models.Core;

namespace Cqm.Measures.EH;

/// <summary>
/// Ratio measure scored per encounter, evaluated through a single population logic.
/// </summary>
public class CMS1028v2Evaluator : MeasureEvaluator
{
    public CMS1028v2Evaluator()
    {
        MeasureId = "CMS1028v2";
        Scoring = MeasureScoring.RATIO;
        Subject = MeasureSubject.Encounter;

        AddLogic(new CMS1028v2Population1Evaluator());
    }
}
