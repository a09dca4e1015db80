/*
 * Registers measure CMS125v10 as a patient-based proportion measure whose only population logic is
 * CMS125v10Population1Evaluator.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{    
    public class CMS125v10Evaluator : MeasureEvaluator
    {
        public CMS125v10Evaluator() {
            this.MeasureId = "CMS125v10";
            this.Subject = MeasureSubject.Patient;
            this.Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS125v10Population1Evaluator());
        }
    }
}
