/*
 * Declares CMS108v10 as a proportion measure over episodes. All population logic is delegated to
 * the registered CMS108v10Population1Evaluator.
 */
using Cqm.Models.Core;
using System.Net.Mail;
using System.Security.Principal;
using Cqm.Measures.Utils;
using Cqm.Models.Qrda;


/// <summary>
/// CMS108v10: VTE Prophylaxis
/// </summary>
namespace Cqm.Measures.EH
{
	public class CMS108v10Evaluator : MeasureEvaluator
	{
		public CMS108v10Evaluator() : base()
		{
			MeasureId = "CMS108v10";
			Scoring = MeasureScoring.Proportion;
			Subject = MeasureSubject.Episode;

			AddLogic(new CMS108v10Population1Evaluator());

		}
	}
}
