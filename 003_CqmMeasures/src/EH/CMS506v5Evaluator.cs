namespace Cqm.Measures.EH
{
    /// <summary>
    /// Wires the single population evaluator for this measure, scored as a ratio per encounter.
    /// </summary>
    public class CMS506v5Evaluator : MeasureEvaluator
    {
        public CMS506v5Evaluator()
        {
            MeasureId = "CMS506v5";
            Scoring = Cqm.Models.Core.MeasureScoring.RATIO;
            Subject = Cqm.Models.Core.MeasureSubject.EP;
            AddLogic(new CMS506v5Population1Evaluator());
        }
    }
}
