/*
 * Builds the CMS155v10 measure with patient-based proportion scoring and three populations that
 * share population and exclusion logic and differ only in their numerator.
 */
using Cqm.Models.Core;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS155v10Evaluator : MeasureEvaluator
    {
        public CMS155v10Evaluator()
        {
            MeasureId = "CMS155v10";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;

            AddLogic(new CMS155v10Numerator1Evaluator());
            AddLogic(new CMS155v10Numerator2Evaluator());
            AddLogic(new CMS155v10Numerator3Evaluator());
        }
    }
}
