/*
 * Registers CMS165v13 as a patient-based proportion measure whose logic comes from one
 * CMS165v13Population1Evaluator.
 */
using Cqm.Models;
using Cqm.Measures;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;

public class CMS165v13Evaluator : MeasureEvaluator
{
	public CMS165v13Evaluator()
	{
		this.MeasureId = "CMS165v13";
		this.Subject = MeasureSubject.Patient;
		this.Scoring = MeasureScoring.Proportion;
		this.AddLogic(new CMS165v13Population1Evaluator());
	}
}
