using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Registers one population for the CMS108v13 measure, scored as a cumulative proportion over
    /// episodes of care.
    /// </summary>
    public class CMS108v13Evaluator : MeasureEvaluator
    {
    
        public CMS108v13Evaluator()
        {
            this.MeasureId =  $"CMS108v13";
            this.Scoring = MeasureScoring.CUMULATIVE_PROPORTION; 
            this.Subject = MeasureSubject.EPISODEOFCARE;
            AddLogic (new CMS108v13Population1Evaluator());
        }
    }
}
