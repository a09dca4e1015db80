/*
 * Sets up CMS155v12 with Patient subject and Proportion scoring, and registers three population
 * evaluators that share their denominator logic and differ only in Numerator.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;

public class CMS155v12Evaluator : MeasureEvaluator
{

    public CMS155v12Evaluator(): base()
    {
        MeasureId = "CMS155v12";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS155v12Numerator1Evaluator());
        AddLogic(new CMS155v12Numerator2Evaluator());
        AddLogic(new CMS155v12Numerator3Evaluator());
    }
}
