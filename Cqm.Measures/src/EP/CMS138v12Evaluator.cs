// File: CMS138v12Evaluator.cs
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Patient-based proportion measure whose outcome comes from the three population evaluators
    /// added in the constructor; the two shown here share the same initial population and hospice
    /// exclusion.
    /// </summary>
    public class CMS138v12Evaluator : MeasureEvaluator
    {
        public CMS138v12Evaluator()
        {
            MeasureId = "CMS138v12";
            Subject = Cqm.Models.Core.MeasureSubject.Patient;
            Scoring = Cqm.Models.Core.MeasureScoring.Proportion;
            AddLogic(new CMS138v12Population1Evaluator());
            AddLogic(new CMS138v12Population2Evaluator());
            AddLogic(new CMS138v12Population3Evaluator());
        }
    }
}
