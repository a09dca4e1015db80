namespace Cqm.Measures.EH
{
    /// <summary>
    /// Wires the single population evaluator for this measure, scored as a proportion per episode.
    /// </summary>
    public class CMS334v4Evaluator : MeasureEvaluator
    {
        public CMS334v4Evaluator()
        {
            MeasureId = "CMS334v4";
            Scoring = Cqm.Models.Core.MeasureScoring.Proportion;
            Subject = Cqm.Models.Core.MeasureSubject.Episode;
            AddLogic(new CMS334v4Population1Evaluator());
        }
    }
}
