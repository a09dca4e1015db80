/*
 * Sets up CMS154v12 with Patient subject and Proportion scoring, and registers the Numerator1 and
 * Numerator2 logic evaluators in that order.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;


namespace Cqm.Measures.EP;
public class CMS154v12Evaluator : MeasureEvaluator
{
    public CMS154v12Evaluator()
    {
        MeasureId = "CMS154v12";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS154v12Numerator1Evaluator());
        AddLogic(new CMS154v12Numerator2Evaluator());
    }
}
