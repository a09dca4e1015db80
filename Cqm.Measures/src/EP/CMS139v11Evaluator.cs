/*
 * Registers the CMS139v11 proportion measure, scored per patient, with one logic evaluator,
 * CMS139v11Population1Evaluator.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS139v11Evaluator : MeasureEvaluator
    {
        public CMS139v11Evaluator() : base()
        {
            MeasureId = "CMS139v11";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS139v11Population1Evaluator());
        }
    }
}
