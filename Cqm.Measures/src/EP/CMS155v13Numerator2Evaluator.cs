/*
 * Counts a patient in the second numerator when any intervention that starts during the period
 * matches the nutrition counseling identifier; it reads the patient's records directly rather than
 * the shared Query.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EP;

public class CMS155v13Numerator2Evaluator : CMS155v13EvaluatorBase
{
	public CMS155v13Numerator2Evaluator()
	{
		Name = "Population2";
	}
	public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		if (patient.InterventionPerformed.Any(ip => TemporalOps.StartsDuring(ip, period) && ip.HasActivity(InterventionPerformed_CounselingNutrition)))
		{
			result.SetNumerator(1);
		}
	}
}
