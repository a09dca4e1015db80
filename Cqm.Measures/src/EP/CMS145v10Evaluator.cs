/*
 * Declares CMS145v10 as a patient-based proportion measure whose logic comes from two population
 * evaluators, added in order.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP;

public class CMS145v10Evaluator : MeasureEvaluator
{
    public CMS145v10Evaluator()
    {
        MeasureId = "CMS145v10";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;

        AddLogic(new CMS145v10Population1Evaluator());
        AddLogic(new CMS145v10Population2Evaluator());
    }
}
