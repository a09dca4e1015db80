/*
 * Registers CMS117v11 as a patient-based proportion measure evaluated by one population logic,
 * CMS117v11Population1Evaluator.
 */
using Cqm.Measures.Utils;
using Core = Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS117v11Evaluator : MeasureEvaluator
    {
        public CMS117v11Evaluator()
        {
            MeasureId = "CMS117v11";
            Subject = Core.MeasureSubject.Patient;
            Scoring = Core.MeasureScoring.Proportion;

            AddLogic(new CMS117v11Population1Evaluator());
        }
    }
}
