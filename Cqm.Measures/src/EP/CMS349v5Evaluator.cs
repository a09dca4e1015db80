/*
 * Defines measure CMS349v5 as a patient-subject proportion measure, registering
 * CMS349v5Population1Evaluator through its one AddLogic call.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EP;

public class CMS349v5Evaluator : MeasureEvaluator
{
    public CMS349v5Evaluator() : base()
    {
        MeasureId = "CMS349v5";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS349v5Population1Evaluator());
    }
}
