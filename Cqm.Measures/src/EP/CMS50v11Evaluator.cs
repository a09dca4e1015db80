/*
 * Defines measure CMS50v11 as a patient-subject proportion measure, registering
 * CMS50v11Population1Evaluator through its one AddLogic call.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EP;

public class CMS50v11Evaluator : MeasureEvaluator
{
    public CMS50v11Evaluator() : base()
    {
        MeasureId = "CMS50v11";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS50v11Population1Evaluator());
    }
};
