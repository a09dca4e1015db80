/*
 * Registers CMS50v10 as a patient-based proportion measure whose logic is the one
 * CMS50v10Population1Evaluator added through AddLogic.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS50v10Evaluator : MeasureEvaluator
    {
        public CMS50v10Evaluator()
        {
            MeasureId = "CMS50v10";
            Subject = Cqm.Models.Core.MeasureSubject.Patient;
            Scoring = Cqm.Models.Core.MeasureScoring.Proportion;

            AddLogic(new CMS50v10Population1Evaluator());
        }
    }
}
