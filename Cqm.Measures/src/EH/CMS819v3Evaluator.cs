/*
 * Sets up the episode-based proportion measure CMS819v3 and attaches one population logic
 * evaluator to it.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EH
{
    public class CMS819v3Evaluator : MeasureEvaluator
    {
        public CMS819v3Evaluator()
        {
            MeasureId = "CMS819v3";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.Proportion;

            AddLogic(new CMS819v3Population1Evaluator());
        }
    }

}
