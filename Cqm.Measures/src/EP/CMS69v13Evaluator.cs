/*
 * Registers the CMS69v13 measure as patient-based proportion scoring with one population evaluator
 * attached.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS69v13Evaluator : MeasureEvaluator
    {
        public CMS69v13Evaluator()
        {
            MeasureId = "CMS69v13";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;

            AddLogic(new CMS69v13Population1Evaluator());
        }
    }
}
