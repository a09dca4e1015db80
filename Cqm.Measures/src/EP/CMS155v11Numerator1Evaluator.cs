/*
 * Builds a patient-based population. PatientPopulation selects encounters in the period from seven
 * value sets and places the patient in the population, counted as 1, when the first age test holds
 * and at least one encounter exists; it then assigns one of two age strata. DenominatorExclusion
 * excludes the whole patient for hospice in the period or a pregnancy diagnosis overlapping it.
 * Numerator requires three exam findings that carry results. Population2 and Population3 inherit
 * the population and exclusion logic and replace only Numerator.
 */
using System;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP {
	public class CMS155v11Numerator1Evaluator : LogicEvaluator {
		#region Value Set IDs

		public const string Diagnosis_Pregnancy = "2.16.840.1.113883.3.526.3.378";
		public const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
		public const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
		public const string EncounterPerformed_EstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
		public const string EncounterPerformed_PreventiveCareServices_GroupCounseling = "2.16.840.1.113883.3.464.1003.101.12.1027";
		public const string EncounterPerformed_PreventiveCareServices_IndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
		public const string EncounterPerformed_PreventiveCare_InitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
		public const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
		public const string PhysicalExamFinding_BMIPercentile = "2.16.840.1.113883.3.464.1003.121.12.1012";
		public const string PhysicalExamFinding_Height = "2.16.840.1.113883.3.464.1003.121.12.1014";
		public const string PhysicalExamFinding_Weight = "2.16.840.1.113883.3.464.1003.121.12.1015";
		public const string InterventionPerformed_CounselingNutrition = "2.16.840.1.113883.3.464.1003.195.12.1003";
		public const string InterventionPerformed_CounselingPhysicalActivity = "2.16.840.1.113883.3.464.1003.118.12.1035";

		#endregion

		#region Result IDs

		public const string Stratum1 = "Stratum 1";
		public const string Stratum2 = "Stratum 2";
		public const string OutpatientVisits = "OutpatientVisits";

		#endregion

		public CMS155v11Numerator1Evaluator() : base() {
			Name = "Population1";
			AddStratum(Stratum1);
			AddStratum(Stratum2);
		}

		/// <summary>
		/// The encounter list is stored only for patients in the population, and only under
		/// OutpatientVisits; no per-stratum encounter keys are written here.
		/// </summary>
		public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result) {
			var outpatientEncounters = patient.EncountersPerformed
				.Where(enc => enc.During(period) &&
					   (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
						enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_IndividualCounseling) ||
						enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCare_InitialOfficeVisit0to17) ||
						enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EstablishedOfficeVisit0to17) ||
						enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_GroupCounseling) ||
						enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
						enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)))
				.ToList();

			// Refers to the same list; no diagnosis filter follows here.
			var outpatientEncounters2 = outpatientEncounters;

			// Uses a 3-year inclusive low bound and a 17-year high bound with the inclusive flag
			// false. This test gates the population and both strata.
			var stratum1 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 3, true) && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 17, false);

			if (stratum1 && outpatientEncounters2.Any()) {
				result.Encounters.Add(OutpatientVisits, outpatientEncounters2);
				// Counts one per patient however many encounters matched; e.g. four matching
				// visits still give 1.
				result.SetPatientPopulation(1);
			}

			// The strata split at 12 years. The local stratum2 spans the 3-year and 12-year tests,
			// and stratum3 spans the 12-year and 17-year tests. The 12-year call is exclusive as
			// an upper bound and inclusive as a lower one.
			var stratum2 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 3, true) && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 12, false);
			var stratum3 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 12, true) && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 17, false);

			// The local stratum2 sets the Stratum1 name and stratum3 sets Stratum2. Neither
			// requires an encounter, so a patient with none can still get a stratum.
			if (stratum1 && stratum2) {
				result.SetStratum(Stratum1);
			}

			if (stratum1 && stratum3) {
				result.SetStratum(Stratum2);
			}
		}

		public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result) {
			// Any pregnancy diagnosis overlapping the period excludes the patient; it need not be
			// linked to an encounter.
			var pregEnc = patient.Diagnosis.Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_Pregnancy) && pa.Overlaps(period));

			if (patient.HasHospice(period) || pregEnc) {
				result.SetDenominatorExclusion(1);
			}
		}

		/// <summary>
		/// Each value set is checked with its own Any over all findings, so a single finding tagged
		/// with several of the three sets can satisfy more than one.
		/// </summary>
		public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result) {
			// A BMI percentile, a height and a weight finding are each needed, and a finding counts
			// only when it carries a coded or numeric result; a bare order of the exam does not.
			if (new[] { PhysicalExamFinding_BMIPercentile, PhysicalExamFinding_Height, PhysicalExamFinding_Weight }.All(finding =>
				patient.PhysicalExamsPerformed.Any(pef => pef.During(period) &&
				 pef.ActivityCode.ValueSets.Contains(finding) && (pef.Result != null && (pef.Result.Code != null || pef.Result.Value != null))))) {
				result.SetNumerator(1);
			}
		}
	}
}
