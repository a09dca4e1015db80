/*
 * Sets up CMS156v12 with Patient subject and Proportion scoring, and registers three logic
 * evaluators in the order Numerator1, Numerator2, Numerator3.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;

public class CMS156v12Evaluator : MeasureEvaluator
{

    public CMS156v12Evaluator(): base()
    {
        MeasureId = "CMS156v12";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS156v12Numerator1Evaluator());
        AddLogic(new CMS156v12Numerator2Evaluator());
        AddLogic(new CMS156v12Numerator3Evaluator());
    }
}
