/*
 * Registers CMS127v12 as a patient-subject proportion measure whose logic comes from one
 * CMS127v12Population1Evaluator added in the constructor.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS127v12Evaluator : MeasureEvaluator
    {
        #region Constructors
        public CMS127v12Evaluator(): base()
        {
            MeasureId = "CMS127v12";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS127v12Population1Evaluator());
        }
        #endregion
    }
}
