/*
 * Registers the CMS50v13 measure as a patient-based proportion measure with a single population
 * evaluator.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS50v13Evaluator : MeasureEvaluator
    {
        public CMS50v13Evaluator()
        {
            MeasureId = "CMS50v13";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;

            AddLogic(new CMS50v13Population1Evaluator());
        }
    }
}
