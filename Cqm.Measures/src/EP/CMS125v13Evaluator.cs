/*
 * Registers CMS125v13 as a patient-based proportion measure with one population set,
 * CMS125v13Population1Evaluator.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS125v13Evaluator : MeasureEvaluator
    {
        public CMS125v13Evaluator() : base()
        {
            MeasureId = "CMS125v13";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS125v13Population1Evaluator());
        }
    }
}
