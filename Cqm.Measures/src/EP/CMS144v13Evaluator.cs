/*
 * Registers the CMS139v13 peer measure CMS144v13 as patient-based proportion scoring whose only
 * population logic is CMS144v13Population1Evaluator.
 */
using Cqm.Models.Qrda;
using Cqm.Models.Core;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS144v13Evaluator : MeasureEvaluator
    {
        public CMS144v13Evaluator()
        {
            MeasureId = "CMS144v13";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;

            AddLogic(new CMS144v13Population1Evaluator());
        }
    }
}
