/*
 * Declares CMS22v11 as an episode-based proportion measure whose logic is a single
 * CMS22v11Population1Evaluator added in the constructor.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
namespace Cqm.Measures.EP
{
    public class CMS22v11Evaluator : MeasureEvaluator
    {
        public CMS22v11Evaluator()
        {
            MeasureId = "CMS22v11";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.Proportion;
    
            AddLogic(new CMS22v11Population1Evaluator());
        }
    }
    
}
