using Cqm.Models.Core;
using Cqm.Models.Cds;
using Cqm.Measures.Shared;
using Cqm.Measures.Shared.Helpers;
using Cqm.Measures.Shared.Valuesets;
using Cqm.Measures.Core;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Main evaluator for CMS1218v2
    /// </summary>
    public class CMS1218v2Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// Fixes the measure's identity, per-patient subject and ratio scoring at construction,
        /// then attaches its single population logic.
        /// </summary>
        public CMS1218v2Evaluator()
        {
            MeasureId = "CMS1218v2";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Ratio;
            // Only one population evaluator is attached, so all population results come from it.
            AddLogic(new CMS1218v2Population1Evaluator());
        }
    }
}
