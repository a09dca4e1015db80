/*
 * Sets up the CMS2v14 measure as a patient-level proportion measure with one population logic
 * component.
 */
using Cqm.Models.Core;
using Cqm.Models;

namespace Cqm.Measures.EP;

public class CMS2v14Evaluator : MeasureEvaluator
{
    public CMS2v14Evaluator()
    {
        MeasureId = "CMS2v14";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;

        AddLogic(new CMS2v14Population1Evaluator());
    }
}
