using CQMObjectModel = Cqm.Models;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
  /// <summary>
  /// CMS127 - Pneumococcal Vaccination Status for Older Adults
  /// </summary>
  public class CMS127v11Evaluator: MeasureEvaluator
  {
    /// <summary>
    /// ctor
    /// </summary>
    public CMS127v11Evaluator()
    {
      // The id carries the version suffix that the registered population logic is written against.
      MeasureId = "CMS127v11";
      Subject = CQMObjectModel.Core.MeasureSubject.Patient;
      Scoring = CQMObjectModel.Core.MeasureScoring.Proportion;
      // Only one population evaluator is registered, so all results for this measure come from it.
      AddLogic(new CMS127v11Population1Evaluator());
    }
  }
}
