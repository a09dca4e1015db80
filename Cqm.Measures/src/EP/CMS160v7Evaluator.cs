/*
 * Configures CMS160v7 as a patient-level proportion measure and registers three population
 * evaluators, in order, with the MeasureEvaluator base.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS160v7Evaluator : MeasureEvaluator
    {
        public CMS160v7Evaluator()
        {
            MeasureId = "CMS160v7";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;

            AddLogic(new CMS160v7Population1Evaluator());
            AddLogic(new CMS160v7Population2Evaluator());
            AddLogic(new CMS160v7Population3Evaluator());
        }

    }
}
