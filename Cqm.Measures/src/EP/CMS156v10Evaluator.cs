/*
 * Builds the CMS156v10 measure with patient-based proportion scoring and registers its three logic
 * evaluators in order.
 */
using Cqm.Models.Core;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS156v10Evaluator : MeasureEvaluator
    {
        public CMS156v10Evaluator()
        {
            MeasureId = "CMS156v10";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;

            AddLogic(new CMS156v10Numerator1Evaluator());
            AddLogic(new CMS156v10Numerator2Evaluator());
            AddLogic(new CMS156v10Numerator3Evaluator());
        }
    }
}
