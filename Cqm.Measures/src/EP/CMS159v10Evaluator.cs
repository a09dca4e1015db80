using Cqm.Models.Core;

namespace Cqm.Measures.EP;

public class CMS159v10Evaluator : MeasureEvaluator
{
    public CMS159v10Evaluator()
    {
        MeasureId = "CMS159v10";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        // This measure uses proportion scoring and registers a single population
        // evaluator.
        AddLogic(new CMS159v10Population1Evaluator());
    }
}
