/*
 * Registers measure CMS159v11 as patient-based proportion scoring whose only logic is one
 * CMS159v11Population1Evaluator.
 */
namespace Cqm.Measures.EP
{
   using Cqm.Measures;

   public class CMS159v11Evaluator : MeasureEvaluator
   {
      public CMS159v11Evaluator() : base()
      {
         MeasureId = "CMS159v11";
         Subject = Cqm.Models.Core.MeasureSubject.Patient;
         Scoring = Cqm.Models.Core.MeasureScoring.Proportion;
         AddLogic(new CMS159v11Population1Evaluator());
      }
   }
}
