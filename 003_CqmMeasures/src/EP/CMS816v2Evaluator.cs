using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Models.Util;
using Cqm.Models.Util.Enumerations;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Evaluator for CMS816v2
    /// </summary>
    public class CMS816v2Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// The subject here is the provider, not the patient, and scoring is a proportion, unlike
        /// the hybrid ratio measures.
        /// </summary>
        public CMS816v2Evaluator()
        {
            MeasureId = "CMS816v2";
            Subject = MeasureSubject.PROVIDER;
            Scoring = MeasureScoring.PROPORTION;
            AddLogic(new CMS816v2Population1Evaluator());
        }
    }
}
