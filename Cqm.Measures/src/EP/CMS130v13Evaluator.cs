/*
 * Registers measure CMS130v13 as a patient-level proportion measure evaluated by one population
 * logic object.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS130v13Evaluator : MeasureEvaluator
    {
        public CMS130v13Evaluator() {
            MeasureId = "CMS130v13";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS130v13Population1Evaluator());
        }
    }
}
