/*
 * Registers the CMS144v11 proportion measure, scored per patient, with a single logic evaluator,
 * CMS144v11Population1Evaluator.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS144v11Evaluator : MeasureEvaluator
    {
        public CMS144v11Evaluator() : base()
        {
            MeasureId = "CMS144v11";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS144v11Population1Evaluator());
        }
    }
}
