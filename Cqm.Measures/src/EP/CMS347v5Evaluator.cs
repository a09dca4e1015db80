/*
 * Registers measure CMS347v5 as a patient-based proportion measure whose logic is split across
 * three separate population evaluators, added one after another.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP;

public class CMS347v5Evaluator : MeasureEvaluator
{
    public CMS347v5Evaluator()
    {
        MeasureId = "CMS347v5";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS347v5Population1Evaluator());
        AddLogic(new CMS347v5Population2Evaluator());
        AddLogic(new CMS347v5Population3Evaluator());
    }
}
