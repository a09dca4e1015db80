using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;

/// <summary>
/// This is a proportion measure scored per episode (encounter), with CMS154v12Numerator1Evaluator
/// as its only logic.
/// </summary>
public class CMS154v12Evaluator : MeasureEvaluator
{
    public CMS154v12Evaluator()
    {
        MeasureId = "CMS154v12";
        Subject = MeasureSubject.Episode;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS154v12Numerator1Evaluator());
    }
}
