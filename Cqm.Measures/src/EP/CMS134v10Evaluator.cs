/*
 * Describes a patient-based proportion measure with the id CMS134v10, whose logic consists of one
 * Population1 evaluator registered at construction.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS134v10Evaluator : MeasureEvaluator
    {        
        public CMS134v10Evaluator()
        {
            MeasureId = "CMS134v10";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
        
            // Initialize Logic
            AddLogic(new CMS134v10Population1Evaluator());
        }
    }
}
