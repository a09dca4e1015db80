using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Registers one population for the CMS108v13 measure, scored as a proportion over
    /// episodes of care.
    /// </summary>
    public class CMS108v13Evaluator : MeasureEvaluator
    {
    
        public CMS108v13Evaluator()
        {
            this.MeasureId =  $"CMS108v13";
            this.Scoring = MeasureScoring.Proportion; 
            this.Subject = MeasureSubject.Episode;
            AddLogic (new CMS108v13Population1Evaluator());
        }
    }
}
