using Cqm.Models;
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Evaluator for CMS154v13.
    /// </summary>
    public class CMS154v13Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// Initializes a new instance of <see cref="CMS154v13Evaluator" />.
        /// </summary>
        public CMS154v13Evaluator()
        {
            this.MeasureId = "CMS154v13";
            // Each encounter is counted as its own subject, so one patient with several encounters
            // can add more than one result.
            this.Subject = MeasureSubject.Episode;
            this.Scoring = MeasureScoring.Proportion;
            this.AddLogic(new CMS154v13Numerator1Evaluator());
        }
    }
}
