namespace Cqm.Measures.EH
{
    /// <summary>
    /// Wires the single population evaluator for this measure, scored as a proportion per episode.
    /// </summary>
    public class CMS506v5Evaluator : MeasureEvaluator
    {
        public CMS506v5Evaluator()
        {
            MeasureId = "CMS506v5";
            Scoring = Cqm.Models.Core.MeasureScoring.Proportion;
            Subject = Cqm.Models.Core.MeasureSubject.Episode;
            AddLogic(new CMS506v5Population1Evaluator());
        }
    }
}
