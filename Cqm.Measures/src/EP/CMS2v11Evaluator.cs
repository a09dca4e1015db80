/*
 * Registers measure CMS2v11 as a patient-based proportion measure whose population logic comes
 * from a single population evaluator.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP;

public class CMS2v11Evaluator : MeasureEvaluator
{
    public CMS2v11Evaluator()
    {
        MeasureId = "CMS2v11";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS2v11Population1Evaluator());
    }
}
