/*
 * Registers CMS130v10 as a patient-based proportion measure backed by one population logic
 * evaluator.
 */
using Cqm.Models.Core;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;
public class CMS130v10Evaluator : MeasureEvaluator
{
    public CMS130v10Evaluator ()
    {
        MeasureId = "CMS130v10";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        AddLogic (new CMS130v10Population1Evaluator ());
    }
}
