/*
 * Counts a patient in the third numerator when any intervention that starts during the period
 * matches the physical activity counseling identifier; it reads the patient's records directly,
 * not the shared Query.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EP;

public class CMS155v13Numerator3Evaluator : CMS155v13EvaluatorBase
{
	public CMS155v13Numerator3Evaluator()
	{
		Name = "Population3";
	}
	public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		if (patient.InterventionPerformed.Any(ip => TemporalOps.StartsDuring(ip, period) && ip.HasActivity(InterventionPerformed_CounselingPhysicalActivity)))
		{
			result.SetNumerator(1);
		}
	}
}
