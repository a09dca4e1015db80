/*
 * Decides, per patient, whether a child belongs to the measure's population, which of two age
 * strata applies, and whether hospice or pregnancy excludes them. PatientPopulation builds a fresh
 * nested query and stores it in the shared Query field. DenominatorExclusion and the derived
 * Numerator overrides read that field, so PatientPopulation has to run first for each patient. The
 * nested query filters the patient's records by identifier and by timing against the measurement
 * period.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;

public abstract class CMS155v13EvaluatorBase : LogicEvaluator
{
	/// <summary>
	/// These identifiers are matched through HasActivity by the nested query here and by the
	/// numerator evaluators that derive from this class.
	/// </summary>
	protected const string Diagnosis_Pregnancy = "2.16.840.1.113883.3.526.3.378";
	protected const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
	protected const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
	protected const string EncounterPerformed_EstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
	protected const string EncounterPerformed_PreventiveCareServices_GroupCounseling = "2.16.840.1.113883.3.464.1003.101.12.1027";
	protected const string EncounterPerformed_PreventiveCareServices_IndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
	protected const string EncounterPerformed_PreventiveCare_InitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
	protected const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
	protected const string PhysicalExamFinding_BMIPercentile = "2.16.840.1.113883.3.464.1003.121.12.1012";
	protected const string PhysicalExamFinding_Height = "2.16.840.1.113883.3.464.1003.121.12.1014";
	protected const string PhysicalExamFinding_Weight = "2.16.840.1.113883.3.464.1003.121.12.1015";
	protected const string InterventionPerformed_CounselingNutrition = "2.16.840.1.113883.3.464.1003.195.12.1003";
	protected const string InterventionPerformed_CounselingPhysicalActivity = "2.16.840.1.113883.3.464.1003.118.12.1035";
	protected const string Stratum1 = "Stratum 1";
	protected const string Stratum2 = "Stratum 2";

	/// <summary>
	/// Assigned anew on each PatientPopulation call, so it holds the most recent patient's query;
	/// it is null until the first call.
	/// </summary>
	protected CMS155v13Query Query;
	public CMS155v13EvaluatorBase()
	{
		// Registers both stratum labels that PatientPopulation later assigns with SetStratum.
		AddStratum(Stratum1);
		AddStratum(Stratum2);
	}

	public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		// Either condition alone excludes. The pregnancy list is rebuilt from the patient's
		// diagnoses on this access, and Query is null here if PatientPopulation has not run yet.
		if (patient.HasHospice(period) || (Query.PregnancyDiagnosisWhichOverlapsMeasurementPeriod.Count > 0))
		{
			result.SetDenominatorExclusion(1);
		}
	}

	public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		// A new query per call stops the cached QualifyingEncounters of a previous patient from
		// carrying over.
		Query = new CMS155v13Query(patient, period);
		// Age is taken at the end of the period, and the qualifying encounters found here are also
		// handed to SetInitialPopulation.
		if ((patient.AgeAtEnd(period)).Between(3, 17) && Query.QualifyingEncounters.Count > 0)
		{
			result.SetPatientPopulation(1);
			Query.SetInitialPopulation(Query.QualifyingEncounters);

			// The two ranges don't overlap, so at most one stratum is set: a patient aged 8 at the
			// period end gets Stratum 1, and one aged 14 gets Stratum 2.
			if ((patient.AgeAtEnd(period)).Between(3, 11))
			{
				result.SetStratum(Stratum1);
			}

			if (patient.AgeAtEnd(period).Between(12, 17))
			{
				result.SetStratum(Stratum2);
			}
		}
	}

	protected class CMS155v13Query : EncounterQuery
	{
		public CMS155v13Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period) { }

		public List<ResultActivityRef> BmiPercentileInPeriod
		{
			get
			{
				List<ResultActivityRef> retVal = new();
				// A finding counts only if it starts within the period and its result carries a
				// code or a value; a null result, or one lacking both, is skipped.
				retVal.AddRange(_patient.PhysicalExamsPerformed.Where(pep =>
					pep.HasActivity(PhysicalExamFinding_BMIPercentile) &&
					TemporalOps.StartsDuring(pep, _period) &&
					pep.Result != null &&
					(pep.Result.Code != null || pep.Result.Value != null)));

				return retVal;

			}
		}

		public List<ResultActivityRef> HeightInMeasurementPeriod
		{
			get
			{
				List<ResultActivityRef> retVal = new();
				// Uses the same timing and result checks as the BMI percentile list, with a
				// different identifier.
				retVal.AddRange(_patient.PhysicalExamsPerformed.Where(pep =>
					pep.HasActivity(PhysicalExamFinding_Height) &&
					TemporalOps.StartsDuring(pep, _period) &&
					pep.Result != null &&
					(pep.Result.Code != null || pep.Result.Value != null)));

				return retVal;

			}
		}

		public List<DiagnosisRef> PregnancyDiagnosisWhichOverlapsMeasurementPeriod
		{
			get
			{
				List<DiagnosisRef> retVal = new();
				// Uses Overlaps with the period, rather than the StartsDuring applied to exam
				// findings.
				retVal.AddRange(_patient.Diagnosis.Where(d => d.HasActivity(Diagnosis_Pregnancy) && TemporalOps.Overlaps(d, _period)));

				return retVal;
			}
		}

		/// <summary>
		/// Null until first read; after that, the same list is returned for the life of this query
		/// object.
		/// </summary>
		private List<EncounterRef>? _qualifyingEncounters = null;
		public List<EncounterRef> QualifyingEncounters
		{
			get
			{
				// Unlike exam findings, encounters must satisfy During against the whole period,
				// and they are checked against the seven encounter identifiers listed.
				return _qualifyingEncounters ??= (new List<EncounterRef>(_patient.EncountersPerformed.Where(enc => TemporalOps.During(enc, _period) &&
					enc.HasActivity(
						EncounterPerformed_OfficeVisit,
						EncounterPerformed_PreventiveCareServices_IndividualCounseling,
						EncounterPerformed_EstablishedOfficeVisit0to17,
						EncounterPerformed_PreventiveCare_InitialOfficeVisit0to17,
						EncounterPerformed_PreventiveCareServices_GroupCounseling,
						EncounterPerformed_HomeHealthcareServices,
						EncounterPerformed_TelephoneVisits))));
			}
		}

		public List<ResultActivityRef> WeightInMeasurementPeriod
		{
			get
			{
				List<ResultActivityRef> retVal = new();
				// Same filter as height, for weight findings.
				retVal.AddRange(_patient.PhysicalExamsPerformed.Where(pep =>
					pep.HasActivity(PhysicalExamFinding_Weight) &&
					TemporalOps.StartsDuring(pep, _period) &&
					pep.Result != null &&
					(pep.Result.Code != null || pep.Result.Value != null)));

				return retVal;
			}
		}
	}
}
