/*
 * Registers a patient-based proportion measure, CMS190v11, with its single population logic
 * evaluator.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH
{
    public class CMS190v11Evaluator : MeasureEvaluator
    {
        public CMS190v11Evaluator() : base()
        {
            MeasureId = "CMS190v11";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS190v11Population1Evaluator());
        }
    }
}
