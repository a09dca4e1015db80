/*
 * Marks the numerator when either of the base class's Numerator1 or Numerator2 checks holds for
 * the patient in the period.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP;

internal class CMS156v13Numerator3Evaluator : CMS156v13Base
{
	public CMS156v13Numerator3Evaluator()
	{
		this.Name = "Population3";
	}

	public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		if (this.Numerator2(patient, period) || (this.Numerator1(patient, period) && !this.Numerator2(patient, period)))
		{
			result.SetNumerator();
		}
	}
}
