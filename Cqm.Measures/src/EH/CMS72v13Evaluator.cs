/*
 * Declares the CMS72v13 patient-level cohort measure and registers its single logic evaluator.
 */
using Cqm.Measures.Attributes;
using Cqm.Models.Core;
using Cqm.Models.EH;

namespace Cqm.Measures.EH
{
    [MeasureIds("CMS72v13")]
    [MeasureScoring(MeasureScoring.COHORT)]
    [MeasureSubjects(MeasureSubject.Patient)]
    public class CMS72v13Evaluator : MeasureEvaluator
    {
        public CMS72v13Evaluator()
        {
            // The constructor sets the same values that the class attributes declare.
            MeasureId = "CMS72v13";
            Scoring = MeasureScoring.COHORT;
            Subject = MeasureSubject.Patient;
            AddLogic(new CMS72v13Population1Evaluator());
        }
    }
}
