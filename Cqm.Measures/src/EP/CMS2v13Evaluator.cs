/*
 * Defines CMS2v13 as a patient-based proportion measure whose only logic is the single Population1
 * evaluator added in the constructor.
 */
namespace Cqm.Measures.EP;

/// <inheritdoc/>
public class CMS2v13Evaluator : MeasureEvaluator
{
    /// <inheritdoc/>
    public CMS2v13Evaluator()
    {
        MeasureId = "CMS2v13";
        Subject = Cqm.Models.Core.MeasureSubject.Patient;
        Scoring = Cqm.Models.Core.MeasureScoring.Proportion;

        AddLogic(new CMS2v13Population1Evaluator());
    }
}
