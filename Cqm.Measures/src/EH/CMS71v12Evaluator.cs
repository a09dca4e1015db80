namespace Cqm.Measures.EH
{
    /// <summary>
    /// Wires the single population evaluator for this measure, scored as a proportion per episode.
    /// </summary>
    public class CMS71v12Evaluator : MeasureEvaluator
    {
        public CMS71v12Evaluator()
        {
            MeasureId = "CMS71v12";
            Scoring = Cqm.Models.Core.MeasureScoring.Proportion;
            Subject = Cqm.Models.Core.MeasureSubject.Episode;
            AddLogic(new CMS71v12Population1Evaluator());
        }
    }
}
