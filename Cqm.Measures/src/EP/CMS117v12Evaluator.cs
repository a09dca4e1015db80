/*
 * Registers measure CMS117v12 as a patient-based proportion measure, with
 * CMS117v12Population1Evaluator as its only population logic.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP;

public class CMS117v12Evaluator : MeasureEvaluator
{
    public CMS117v12Evaluator()
    {
        MeasureId = "CMS117v12";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS117v12Population1Evaluator());
    }
}
