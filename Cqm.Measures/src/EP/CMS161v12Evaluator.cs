using Cqm.Models.Core;

namespace Cqm.Measures.EP;

/// <summary>
/// Evaluator for CMS161v12.
/// </summary>
public class CMS161v12Evaluator : MeasureEvaluator
{
    public CMS161v12Evaluator()
    {
        MeasureId = "CMS161v12";
        Subject = MeasureSubject.Patient;
        // Proportion scoring, evaluated through the single population logic added below.
        Scoring = MeasureScoring.Proportion;
        
        // Add population logic
        AddLogic(new CMS161v12Population1Evaluator());
    }
}
