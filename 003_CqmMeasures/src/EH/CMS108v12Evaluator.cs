using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Registers the cohort measure with a patient subject, so only the population count applies.
    /// </summary>
    public class CMS108v12Evaluator : MeasureEvaluator 
    {
        public CMS108v12Evaluator()
        {
            MeasureId = "CMS108v12";
            Scoring = MeasureScoring.COHORT;
            Subject = MeasureSubject.Patient;

            this.AddLogic(new CMS108v12Population1Evaluator());
        }
    }
}
