/*
 * Registers CMS127v10 as a patient-based proportion measure backed by one population logic
 * evaluator.
 */
using Cqm.Models.Core;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;
public class CMS127v10Evaluator : MeasureEvaluator
{
    public CMS127v10Evaluator ()
    {
        MeasureId = "CMS127v10";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        AddLogic (new CMS127v10Population1Evaluator ());
    }
}
