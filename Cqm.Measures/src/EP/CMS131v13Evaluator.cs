/*
 * Registers measure CMS131v13 as a patient-level proportion measure evaluated by one population
 * logic object.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS131v13Evaluator : MeasureEvaluator
    {
        public CMS131v13Evaluator() {
            MeasureId = "CMS131v13";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS131v13Population1Evaluator());
        }
    }
}
