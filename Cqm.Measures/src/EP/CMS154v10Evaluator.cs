/*
 * Registers measure CMS154v10 as an episode-based proportion measure and attaches one logic
 * evaluator, CMS154v10Numerator1Evaluator.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP;

/// <summary>
/// Measure 154
/// </summary>
public class CMS154v10Evaluator : MeasureEvaluator
{
    public CMS154v10Evaluator()
    {
        MeasureId = "CMS154v10";
        Subject = MeasureSubject.Episode;
        Scoring = MeasureScoring.Proportion;

        AddLogic(new CMS154v10Numerator1Evaluator());

    }
}
