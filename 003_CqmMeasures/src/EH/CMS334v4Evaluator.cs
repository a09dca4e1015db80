namespace Cqm.Measures.EH
{
    /// <summary>
    /// Wires the single population evaluator for this measure, scored as a ratio per encounter.
    /// </summary>
    public class CMS334v4Evaluator : MeasureEvaluator
    {
        public CMS334v4Evaluator()
        {
            MeasureId = "CMS334v4";
            Scoring = Cqm.Models.Core.MeasureScoring.RATIO;
            Subject = Cqm.Models.Core.MeasureSubject.EP;
            AddLogic(new CMS334v4Population1Evaluator());
        }
    }
}
