using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Registers one population for the stroke antithrombotic measure, scored as a
    /// proportion over episodes of care.
    /// </summary>
    public class CMS104v13Evaluator : MeasureEvaluator
    {
    
        public CMS104v13Evaluator()
        {
            this.MeasureId =  $"CMS104v13";
            this.Scoring = MeasureScoring.Proportion; 
            this.Subject = MeasureSubject.Episode;
            AddLogic (new CMS104v13Population1Evaluator());
        }
    }
}
