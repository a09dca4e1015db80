/*
 * Reuses Population1's encounters, strata and exclusions unchanged and replaces only the
 * numerator: the patient counts once when any intervention from the physical activity counseling
 * value set starts within the period.
 */
using System;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP {
	public class CMS155v11Numerator3Evaluator : CMS155v11Numerator1Evaluator {
		public CMS155v11Numerator3Evaluator() : base() {
			Name = "Population3";
		}

		public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result) {
			if (patient.InterventionPerformed.Any(ip => ip.StartsDuring(period) && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_CounselingPhysicalActivity))) {
				result.SetNumerator(1);
			}
		}
	}
}
