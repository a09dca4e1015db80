/*
 * Sets up measure CMS155v13 as a patient-subject proportion measure whose result comes from three
 * numerator logic evaluators added in order.
 */
using Cqm.Models;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
  public class CMS155v13Evaluator : MeasureEvaluator
  {
    public CMS155v13Evaluator() : base()
    {
      MeasureId = "CMS155v13";
      Subject = MeasureSubject.Patient;
      Scoring = MeasureScoring.Proportion;
      AddLogic(new CMS155v13Numerator1Evaluator());
      AddLogic(new CMS155v13Numerator2Evaluator());
      AddLogic(new CMS155v13Numerator3Evaluator());
    }
  }
}
