/*
 * Declares the CMS165v10 measure, scored per patient as a proportion, with one
 * CMS165v10Population1Evaluator as its logic.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS165v10Evaluator : MeasureEvaluator
    {
        public CMS165v10Evaluator()
        {
            MeasureId = "CMS165v10";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS165v10Population1Evaluator());
        }
    }
}
