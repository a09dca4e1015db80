/*
 * Registers CMS108v11 as an episode-based proportion measure whose whole population logic comes
 * from one Population1 evaluator.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH
{
    public class CMS108v11Evaluator : MeasureEvaluator
    {
        public CMS108v11Evaluator()
            : base()
        {
            MeasureId = "CMS108v11";
            Scoring = MeasureScoring.Proportion;
            Subject = MeasureSubject.Episode;
            AddLogic(new CMS108v11Population1Evaluator());
        }
    }
}
