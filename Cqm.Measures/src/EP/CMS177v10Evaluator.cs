using Cqm.Models.Core;

namespace Cqm.Measures.EP;

/// <summary>
/// Measure definition for CMS177v10: encounter-based proportion scored by one population.
/// </summary>
public class CMS177v10Evaluator : MeasureEvaluator
{
    public CMS177v10Evaluator()
    {
        MeasureId = "CMS177v10";
        Subject = MeasureSubject.Episode;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS177v10Population1Evaluator());
    }
}
