/*
 * Registers measure CMS147v11 as a patient-based proportion measure with one logic step,
 * CMS147v11Population1Evaluator.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    public class CMS147v11Evaluator : MeasureEvaluator
    {
        public CMS147v11Evaluator()
        {
            MeasureId = "CMS147v11";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS147v11Population1Evaluator());
        }
    }
}
