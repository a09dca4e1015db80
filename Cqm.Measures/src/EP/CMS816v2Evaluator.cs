using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Evaluator for CMS816v2
    /// </summary>
    public class CMS816v2Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// The subject here is the episode (each inpatient stay), and scoring is a proportion, unlike
        /// the hybrid ratio measures.
        /// </summary>
        public CMS816v2Evaluator()
        {
            MeasureId = "CMS816v2";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS816v2Population1Evaluator());
        }
    }
}
