/*
 * Registers CMS131v12 as a patient-based proportion measure with one population logic.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP;

public class CMS131v12Evaluator : MeasureEvaluator
{
    public CMS131v12Evaluator()
    {
        MeasureId = "CMS131v12";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS131v12Population1Evaluator());
    }
}
