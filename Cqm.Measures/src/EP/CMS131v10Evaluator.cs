/*
 * Describes a patient-based proportion measure with the id CMS131v10, whose logic consists of one
 * Population1 evaluator registered at construction.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS131v10Evaluator : MeasureEvaluator
    {        
        public CMS131v10Evaluator()
        {
            MeasureId = "CMS131v10";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
        
            // Initialize Logic
            AddLogic(new CMS131v10Population1Evaluator());
        }
    }
}
