/*
 * Configures CMS871v2 as an episode-based ratio measure and registers its single population
 * evaluator as the logic it runs.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    public class CMS871v2Evaluator : MeasureEvaluator
    {
        public CMS871v2Evaluator() : base()
        {
            // Ratio measure whose observations are summed across patients.
            MeasureId = "CMS871v2";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.Ratio;
            Operator = MeasureObservationOp.Sum;

            AddLogic(new CMS871v2Population1Evaluator());
        }
    }
}
