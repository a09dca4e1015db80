/*
 * Sets up the CMS144v10 measure as patient-level proportion scoring, built from two population
 * logic evaluators added one after the other.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
  public class CMS144v10Evaluator : MeasureEvaluator
  {
    public CMS144v10Evaluator()
    {
      MeasureId = "CMS144v10";
      Subject = MeasureSubject.Patient;
      Scoring = MeasureScoring.Proportion;
      AddLogic(new CMS144v10Population1Evaluator());
      AddLogic(new CMS144v10Population2Evaluator());
    }
  }
}
