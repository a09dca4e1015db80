/*
 * Registers CMS137v12 as a patient-based proportion measure with two population logics, population
 * 1 added first, then population 2.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP;

public class CMS137v12Evaluator : MeasureEvaluator
{
    public CMS137v12Evaluator()
    {
        MeasureId = "CMS137v12";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS137v12Population1Evaluator());
        AddLogic(new CMS137v12Population2Evaluator());
    }
}
