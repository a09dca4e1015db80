/*
 * Registers CMS347v7 as a patient-based proportion measure and attaches four population
 * evaluators, each created here and added in order from Population1 to Population4.
 */
namespace Cqm.Measures.EP;

/// <inheritdoc/>
public class CMS347v7Evaluator : MeasureEvaluator
{
    /// <inheritdoc/>
    public CMS347v7Evaluator()
    {
        MeasureId = "CMS347v7";
        Subject = Cqm.Models.Core.MeasureSubject.Patient;
        Scoring = Cqm.Models.Core.MeasureScoring.Proportion;

        AddLogic(new CMS347v7Population1Evaluator());
        AddLogic(new CMS347v7Population2Evaluator());
        AddLogic(new CMS347v7Population3Evaluator());
        AddLogic(new CMS347v7Population4Evaluator());
    }
}
