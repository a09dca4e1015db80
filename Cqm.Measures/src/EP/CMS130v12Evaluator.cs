/*
 * Registers CMS130v12 as a patient-based proportion measure with one population logic.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP;

public class CMS130v12Evaluator : MeasureEvaluator
{
    public CMS130v12Evaluator()
    {
        MeasureId = "CMS130v12";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS130v12Population1Evaluator());
    }
}
