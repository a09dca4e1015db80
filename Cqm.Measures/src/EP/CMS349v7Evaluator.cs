using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Registers the single population for this measure, scored as a patient proportion.
    /// </summary>
    public class CMS349v7Evaluator : MeasureEvaluator
    {
        public CMS349v7Evaluator()
        {
            MeasureId = "CMS349v7";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;

            // The only population for this measure.
            AddLogic(new CMS349v7Population1Evaluator());
        }
    }
}
