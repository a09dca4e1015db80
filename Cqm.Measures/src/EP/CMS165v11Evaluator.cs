/*
 * Sets up CMS165v11 as a patient-based proportion measure with one CMS165v11Population1Evaluator
 * logic instance.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP;
public class CMS165v11Evaluator : MeasureEvaluator
{
    public CMS165v11Evaluator() : base ()
    {
        MeasureId = "CMS165v11";

        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;

        AddLogic(new CMS165v11Population1Evaluator());
    }
}
