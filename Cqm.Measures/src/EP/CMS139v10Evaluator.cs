/*
 * Sets up the CMS139v10 measure as patient-level proportion scoring with a single population logic
 * evaluator.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
  public class CMS139v10Evaluator : MeasureEvaluator
  {
    public CMS139v10Evaluator()
    {
      MeasureId = "CMS139v10";
      Subject = MeasureSubject.Patient;
      Scoring = MeasureScoring.Proportion;
      AddLogic(new CMS139v10Population1Evaluator());
    }
  }
}
