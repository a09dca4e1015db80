/*
 * Registers measure CMS154v11 as an episode-based proportion measure whose logic comes from a
 * single CMS154v11Numerator1Evaluator.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP;

public class CMS154v11Evaluator : MeasureEvaluator
{
    public CMS154v11Evaluator() : base()
    {
        MeasureId = "CMS154v11";
        Subject = MeasureSubject.Episode;
        Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS154v11Numerator1Evaluator());
    }
}
