using Cqm.Measures.EH;
using Cqm.Models.Core;

namespace Cqm.Measures.EH
{
  public class CMS104v12Evaluator : MeasureEvaluator
  {
    /// <summary>
    /// Measure-level settings: proportion scoring evaluated per episode, with one population logic.
    /// </summary>
    public CMS104v12Evaluator()
    {
        MeasureId = "CMS104v12";
        Scoring = MeasureScoring.Proportion;
        Subject = MeasureSubject.Episode;

        AddLogic(new CMS104v12Population1Evaluator());
    }
  }
}
