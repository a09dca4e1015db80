using Cqm.Models.Core;

namespace Cqm.Measures.EP;

/// <summary>
/// Evaluator for measure CMS145v13, scored per patient as a proportion over two registered
/// populations.
/// </summary>
public class CMS145v13Evaluator : MeasureEvaluator
{
    public CMS145v13Evaluator()
    {
        MeasureId = "CMS145v13";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        
        // Population logic is registered in this order, population 1 before population 2.
        AddLogic(new CMS145v13Population1Evaluator());
        AddLogic(new CMS145v13Population2Evaluator());
    }
}
