using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;

/// <summary>
/// This is a proportion measure over a non-quantifiable subject, with CMS154v12Numerator1Evaluator
/// as its only logic.
/// </summary>
public class CMS154v12Evaluator : MeasureEvaluator
{
    public CMS154v12Evaluator()
    {
        MeasureId = "CMS154v12";
        Subject = MeasureSubject.NonQuantifiableEntity;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS154v12Numerator1Evaluator());
    }
}
