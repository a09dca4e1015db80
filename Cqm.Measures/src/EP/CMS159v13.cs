/*
 * Evaluates a patient-based proportion measure from PHQ-9 depression assessments, split into two
 * age strata. PatientPopulation builds a per-patient CMS159v13Query and stores it in the Query
 * field. DenominatorExclusion and Numerator then read that field, so they depend on
 * PatientPopulation having run first for the same patient. The query finds an index assessment:
 * the earliest score above 9 that falls near a qualifying depression encounter. From that index
 * date it derives a follow-up window around one year later. The numerator takes the latest numeric
 * score in that window.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;

public class CMS159v13Evaluator : MeasureEvaluator
{
	public CMS159v13Evaluator()
	{
		this.MeasureId = "CMS159v13";
		this.Subject = MeasureSubject.Patient;
		this.Scoring = MeasureScoring.Proportion;
		this.AddLogic(new CMS159v13Population1Evaluator());
	}
}

public class CMS159v13Population1Evaluator : LogicEvaluator
{
	// Value Sets
	private const string AssessmentPerformed_PHQ9_PHQ_9MTools = "2.16.840.1.113883.3.67.1.101.1.263";
	private const string Code_Dead_Finding = "419099009";
	private const string Diagnosis_BipolarDisorder = "2.16.840.1.113883.3.67.1.101.1.128";
	private const string Diagnosis_Dysthymia = "2.16.840.1.113883.3.67.1.101.1.254";
	private const string Diagnosis_MajorDepressionIncludingRemission = "2.16.840.1.113883.3.67.1.101.3.2444";
	private const string Diagnosis_PersonalityDisorderEmotionallyLabile = "2.16.840.1.113883.3.67.1.101.1.246";
	private const string Diagnosis_PervasiveDevelopmentalDisorder = "2.16.840.1.113883.3.464.1003.105.12.1152";
	private const string Diagnosis_SchizophreniaOrPsychoticDisorder = "2.16.840.1.113883.3.464.1003.105.12.1104";
	private const string EncounterPerformed_ContactorOfficeVisit = "2.16.840.1.113762.1.4.1080.5";
	// Stratum identifiers
	private const string Stratum1 = "Stratum 1";
	private const string Stratum2 = "Stratum 2";
	// Local properties
	private CMS159v13Query Query;

	public CMS159v13Population1Evaluator() : base()
	{
		this.Name = "Population1";
		AddStratum(Stratum1);
		AddStratum(Stratum2);
	}

	public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		// The exclusion window runs from the start of the denominator identification period to the
		// end of the measurement period.
		MeasurementPeriod exclusionPeriod = new MeasurementPeriod { EffectiveTime = new DateRangeRef(Query.DenominatorIdentificationPeriod.Low, period.EffectiveTime.High) };
		if (patient.HasHospice(exclusionPeriod) ||
			patient.PalliativeCareInPeriod(exclusionPeriod) ||
			Query.PatientExpired ||
			Query.HasMentalHealthDisorderDiagnoses)
		{
			result.SetDenominatorExclusion();
		}
	}

	public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		// Picks the latest assessment in the follow-up window; a score below 5 counts, and
		// string-typed (ST) results never do.
		var followupScore = Query.DepressionAssessments
			.Where(da => da.During(Query.MeasureAssessmentPeriod))
			.OrderBy(da => da.EffectiveTime.Low)
			.LastOrDefault();
		if (followupScore?.Result?.Value != null &&
			!followupScore.Result.IsTypeST &&
			followupScore.Result.Value.ToDouble() < 5.0)
		{
			result.SetNumerator();
		}
	}

	public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		// Rebuilt for each patient, because the query caches its derived periods and lists.
		this.Query = new CMS159v13Query(patient, period);
		var indexDepressionAssessment = this.Query.IndexDepressionAssessment;
		if (indexDepressionAssessment == null)
		{
			return;
		}
		int ageAtStart = patient.AgeAtStart(indexDepressionAssessment);
		if (ageAtStart < 12)
		{
			return;
		}
		result.SetPatientPopulation();
		// Between(12, 17) selects Stratum1; every other patient reaching here is older than 17 and
		// goes to Stratum2.
		if (ageAtStart.Between(12, 17))
		{
			result.SetStratum(Stratum1);
		}
		else
		{
			result.SetStratum(Stratum2);
		}
	}
	class CMS159v13Query : EncounterQuery
	{
		public CMS159v13Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period)
		{
		}
		private DateRangeRef _denominatorIdentificationPeriod;
		/// <summary>
		/// Example: a period starting 2024-01-01 gives 2022-11-01 to 2023-11-01.
		/// </summary>
		public DateRangeRef DenominatorIdentificationPeriod =>
			this._denominatorIdentificationPeriod ??= new DateRangeRef(
				this._period.EffectiveTime.Low.AddMonths(-14),
				this._period.EffectiveTime.Low.AddMonths(-2));
		private List<DiagnosisRef> _depressionDiagnoses;
		public IEnumerable<AssessmentPerformedRef> DepressionAssessments =>
			this._patient.AssessmentPerformed.Where(ap => ap.HasActivity(AssessmentPerformed_PHQ9_PHQ_9MTools));
		public IEnumerable<AssessmentPerformedRef> DepressionAssessmentsGreaterThan9 =>
			this.DepressionAssessments.Where(ap => ap.Result?.Value?.ToDouble() > 9.0);
		public List<DiagnosisRef> DepressionDiagnoses =>
			this._depressionDiagnoses ??= GetDiagnoses();
		private List<DiagnosisRef> GetDiagnoses()
		{
			var list = new List<DiagnosisRef>();
			list.AddRange(this._patient.Diagnosis.Where(d => d.HasActivity(
				Diagnosis_MajorDepressionIncludingRemission,
				Diagnosis_Dysthymia)));
			return list;
		}
		private List<EncounterRef> _depressionEncounters;
		public List<EncounterRef> DepressionEncounters =>
			this._depressionEncounters ??= GetEncounters();
		private List<EncounterRef> GetEncounters()
		{
			var list = new List<EncounterRef>();
			// Keeps contact or office-visit encounters that end in the identification period and
			// overlap a major depression or dysthymia diagnosis.
			list.AddRange(this._encounters.Where(enc => enc.EndsDuring(this.DenominatorIdentificationPeriod) &&
				enc.HasActivity(EncounterPerformed_ContactorOfficeVisit) &&
				this.DepressionDiagnoses.Any(dd => enc.Overlaps(dd))));
			return list;
		}

		private AssessmentPerformedRef _indexDepressionAssessment;
		/// <summary>
		/// Pairs every score above 9 with every depression encounter. A score qualifies if it falls
		/// between midnight seven days before the encounter's start date and 23:59:59 on its end
		/// date. The earliest qualifying score wins; a null result is recomputed on each access.
		/// </summary>
		public AssessmentPerformedRef IndexDepressionAssessment =>
			this._indexDepressionAssessment ??= DepressionAssessmentsGreaterThan9
				.SelectMany(ap => DepressionEncounters, (ap, de) => new { ap, de })
				.Select(a => new
				{
					a.ap,
					periodOfInterest = new DateRangeRef(
						a.de.EffectiveTime.Low.Date.AddDays(-7),
						a.de.EffectiveTime.High?.Date.AddDays(1).AddSeconds(-1))
				})
				.Where(a => a.ap.During(a.periodOfInterest))
				.Select(a => a.ap)
				.OrderBy(ap => ap.EffectiveTime.Low)
				.FirstOrDefault();
		public bool HasMentalHealthDisorderDiagnoses
		{
			get
			{
				// Counts matching diagnoses that start before the end of the follow-up window, so
				// it reads MeasureAssessmentPeriod and needs an index assessment.
				return this._patient.Diagnosis.Any(d => d.StartsBeforeEnd(
					this.MeasureAssessmentPeriod, TemporalUnit.Minute, TemporalBound.Low, 0) &&
						d.HasActivity(
							Diagnosis_BipolarDisorder,
							Diagnosis_PersonalityDisorderEmotionallyLabile,
							Diagnosis_SchizophreniaOrPsychoticDisorder,
							Diagnosis_PervasiveDevelopmentalDisorder));
			}
		}
		private DateRangeRef _measureAssessmentPeriod;
		public DateRangeRef MeasureAssessmentPeriod
		{
			get
			{
				if (this._measureAssessmentPeriod == null)
				{
					// This line assumes IndexDepressionAssessment is non-null. Example: an index
					// on 2023-03-10 gives 2024-03-10, so the window is 2024-01-10 00:00:00 to
					// 2024-05-09 23:59:59.
					var followUpEnd = this.IndexDepressionAssessment.EffectiveTime.Low.Date.AddYears(1);
					this._measureAssessmentPeriod = new DateRangeRef(
						followUpEnd.AddDays(-60),
						followUpEnd.AddDays(61).AddSeconds(-1));
				}
				return this._measureAssessmentPeriod;
			}
		}
		public bool PatientExpired
		{
			get
			{
				// Only a death finding that starts before the measurement period ends counts.
				return this._patient.PatientCharacteristicExpired
					.Any(pce => pce.HasActivityCode(Code_Dead_Finding) &&
						pce.StartsBeforeEnd(this._period, TemporalUnit.Minute, TemporalBound.Low, 0));
			}
		}
	}
}
