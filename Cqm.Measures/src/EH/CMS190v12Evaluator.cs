/*
 * Sets measure CMS190v12's identifier, patient subject and ratio scoring in its constructor, then
 * registers one population logic evaluator.
 */
using Cqm.Models.Core;
using Cqm.Models.EH;
using Cqm.Models.MAT;

namespace Cqm.Measures.EH
{
    public class CMS190v12Evaluator : MeasureEvaluator
	{
		public CMS190v12Evaluator()
			: base()
		{
			MeasureId = "CMS190v12";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Ratio;
            AddLogic(new CMS190v12Population1Evaluator());
        }
    }
}
