/*
 * Defines the CMS347v6 measure as a patient-subject proportion measure whose constructor sets its
 * id and scoring, then attaches three population evaluators through separate AddLogic calls.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Qrda;
using TemporalBound = Cqm.Measures.Utils.TemporalBound;
using TemporalUnit = Cqm.Measures.Utils.TemporalUnit;

namespace Cqm.Measures.EP;

public class CMS347v6Evaluator : MeasureEvaluator
{
  public CMS347v6Evaluator()
  {
    MeasureId = "CMS347v6";
    Subject = Cqm.Models.Core.MeasureSubject.Patient;
    Scoring = Cqm.Models.Core.MeasureScoring.Proportion;

    AddLogic(new CMS347v6Population1Evaluator());
    AddLogic(new CMS347v6Population2Evaluator());
    AddLogic(new CMS347v6Population3Evaluator());
  }
}
