using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Measure evaluation for CMS159v12.
    /// </summary>
    public class CMS159v12Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// Class constructor
        /// </summary>
        public CMS159v12Evaluator()
        {
            // Set our key properties
            MeasureId = "CMS159v12";
            // Individual subject with proportion scoring means each patient is counted once
            // against the population.
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;

            // Only one population evaluator is registered for this measure.
            AddLogic(new CMS159v12Population1Evaluator());
        }
    }
}
