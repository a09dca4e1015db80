/*
 * Sets up CMS144v12 as a patient-based proportion measure and registers one population evaluator
 * that supplies its logic.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS144v12Evaluator : MeasureEvaluator
    {
        public CMS144v12Evaluator() : base()
        {
            MeasureId = "CMS144v12";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;

            AddLogic(new CMS144v12Population1Evaluator());
        }
    }
}
