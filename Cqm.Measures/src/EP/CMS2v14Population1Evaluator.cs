/*
 * Scores one population of a depression screening measure for a single patient and measurement
 * period. PatientPopulation must run first, because it builds the nested query over the patient
 * and period and stores it in Query. DenominatorExclusion, DenominatorException and Numerator only
 * read that field, so calling them earlier dereferences null. Each check sets its flag on the
 * LogicResult to 1 when its condition holds and otherwise leaves the result untouched. The query
 * narrows encounters to qualifying ones, ties screenings and follow-ups to them through date
 * windows, and caches several lists so later checks reuse them.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using System.Collections.Generic;
using System.Linq;

namespace Cqm.Measures.EP
{
	/// <summary>
	/// Measure CMS:2 - Preventive Care and Screening: Screening for Depression and Follow-Up Plan
	/// </summary>
	public class CMS2v14Population1Evaluator : LogicEvaluator
	{
		#region Code Constants

		private const string AssessmentPerformed_AdolescentDepressionScreeningCode = "73831-0";
		private const string AssessmentPerformed_AdultDepressionScreening = "73832-8";
		private const string DepressionScreeningDeclinedSituation_Code = "720834000";
		private const string Diagnosis_BipolarDisorder = "2.16.840.1.113883.3.67.1.101.1.128";
		private const string EncounterPerformed_EncounterToScreenForDepression = "2.16.840.1.113883.3.600.1916";
		private const string EncounterPerformed_PhysicalTherapyEvaluation = "2.16.840.1.113883.3.526.3.1022";
		private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
		private const string InterventionOrder_ReferralForAdolescentDepression = "2.16.840.1.113883.3.526.3.1570";
		private const string InterventionOrder_ReferralForAdultDepression = "2.16.840.1.113883.3.526.3.1571";
		private const string InterventionPerformed_FollowUpAdolescentDepression = "2.16.840.1.113883.3.526.3.1569";
		private const string InterventionPerformed_FollowUpAdultDepression = "2.16.840.1.113883.3.526.3.1568";
		private const string MedicationOrder_AdolescentDepressionMedications = "2.16.840.1.113883.3.526.3.1567";
		private const string MedicationOrder_AdultDepressionMedications = "2.16.840.1.113883.3.526.3.1566";
		private const string Notdone_MedicalReason = "2.16.840.1.113883.3.526.3.1007";
		private const string Result_DepressionScreeningNegativeCode = "428171000124102";
		private const string Result_DepressionScreeningPositiveCode = "428181000124104";
	
		#endregion

		// Builds queries from the input patients and measurement period
		// {query}Query provides a semantic wrapper around dictionaries
		// {query}QueryBuilder encapsulates the logic necessary to run the query
		private CMS2v14Query Query;

		public CMS2v14Population1Evaluator() : base()
		{
			Name = "Population1";
			
		}

		/// <summary>
		/// <see cref="LogicEvaluator.DenominatorException(MeasureSubject, PatientRoot, MeasurementPeriod, LogicResult)"/>
		/// </summary>
		public override void DenominatorException(
			MeasureSubject subject,
			PatientRoot patient,
			MeasurementPeriod period,
			LogicResult result
		)
		{
			// Each age group's clause can trigger the exception by itself. A clause needs a
			// declined or medical-reason entry for that screening kind, with no non-negated
			// screening of the same kind in the encounter-linked list. Age is not tested here, so
			// an adult with a declined adolescent screening and no adolescent screening still gets
			// the exception.
			if ((Query.HasMedicalOrPatientReasonForNotScreeningAdolescentForDepression && !Query.HasAdolescentDepressionScreening) || (Query.HasMedicalOrPatientReasonForNotScreeningAdultForDepression && !Query.HasAdultDepressionScreening))
			{
				result.SetDenominatorException(1u);
			}		
		}

		/// <summary>
		/// <see cref="LogicEvaluator.DenominatorExclusion(MeasureSubject, PatientRoot, MeasurementPeriod, LogicResult)"/>
		/// </summary>
		public override void DenominatorExclusion(
			MeasureSubject subject,
			PatientRoot patient,
			MeasurementPeriod period,
			LogicResult result
		)
		{
			if (Query.HasHistoryOfBipolarDiagnosisBeforeQualifyingEncounter)
			{
				result.SetDenominatorExclusion(1u);
			}		
		}

		/// <summary>
		/// <see cref="LogicEvaluator.Numerator(MeasureSubject, PatientRoot, MeasurementPeriod, LogicResult)"/>
		/// </summary>
		public override void Numerator(
			MeasureSubject subject,
			PatientRoot patient,
			MeasurementPeriod period,
			LogicResult result
		)
		{
			// Which screening kind counts depends on age at period start. The 12-to-16 band uses
			// only the adolescent screening, exactly 17 accepts either kind, and 18 or older uses
			// only the adult screening. In each case the latest screening must be negative, or
			// positive with a linked follow-up. Example: a 17-year-old whose latest adult
			// screening is negative meets the numerator even without any adolescent screening.
			if((Query.PatientAge12To16YearsAtStartOfMeasurementPeriod && (Query.HasMostRecentAdolescentScreeningNegative || Query.MostRecentAdolescentDepressionScreeningPositiveAndFollowUpProvided)) || (Query.PatientAge17YearsAtStartOfMeasurementPeriod && (Query.HasMostRecentAdolescentScreeningNegative || Query.MostRecentAdolescentDepressionScreeningPositiveAndFollowUpProvided || Query.HasMostRecentAdultDepressionScreeningNegative || Query.MostRecentAdultDepressionScreeningPositiveAndFollowUpProvided)) || (Query.PatientAge18YearsOrOlderAtStartOfMeasurementPeriod && (Query.HasMostRecentAdultDepressionScreeningNegative || Query.MostRecentAdultDepressionScreeningPositiveAndFollowUpProvided)))
			{
				result.SetNumerator(1u);
			}
		}

		/// <summary>
		/// <see cref="LogicEvaluator.PatientPopulation(MeasureSubject, MeasureScoring, PatientRoot, MeasurementPeriod, LogicResult)"/>
		/// </summary>
		public override void PatientPopulation(
			MeasureSubject subject, 
			MeasureScoring calculation, 
			PatientRoot patient, 
			MeasurementPeriod period, 
			LogicResult result
		)
		{
			// A new query per call discards every list cached for the previous patient, and this
			// is the only place Query is assigned.
			Query = new CMS2v14Query(patient, period);
			// The population needs an age of at least 12 at period start and at least one
			// qualifying encounter; both later age bands and all screening links build on this
			// same encounter list.
			if (patient.AgeAtStart(period) >= 12 && Query.QualifyingEncounterDuringMeasurementPeriod.Count > 0)
			{
				result.SetPatientPopulation(1u);
			}		
		}

		/// <summary>
		/// Holds one patient and period. Its list fields start null, are filled on the first read
		/// of their property, and are then reused for the rest of this evaluation.
		/// </summary>
		private class CMS2v14Query : EncounterQuery
		{
			private List<AssessmentPerformedRef> _adolescentDepressionScreenings;
			private List<AssessmentPerformedRef> _adultDepressionScreenings;
			private List<ActivityRef> _followUpInterventionForPositiveAdolescentDepressionScreening;
			private List<ActivityRef> _followUpInterventionForPositiveAdultDepressionScreening;
			private AssessmentPerformedRef _mostRecentAdolescentDepressionScreening;
			private AssessmentPerformedRef _mostRecentAdultDepressionScreening;

			public CMS2v14Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period)
			{
			}

			public List<AssessmentPerformedRef> AdolescentDepressionScreenings {
				// Pairs each adolescent screening that has a result code with every qualifying
				// encounter. It keeps the screening when it falls in that encounter's window,
				// which runs from midnight 14 days before the encounter's start date to 23:59:59
				// on that start date. Example: an encounter starting at 15:00 on day 20 accepts
				// screenings from 00:00 on day 6 through 23:59:59 on day 20. Negated entries are
				// kept. A screening inside two encounters' windows is added twice, which changes
				// neither Any nor the latest pick.
				get =>
					_adolescentDepressionScreenings ?? (_adolescentDepressionScreenings = 
						_patient.AssessmentPerformed.Where(ap => ap.HasActivityCode(AssessmentPerformed_AdolescentDepressionScreeningCode) && ap.Result?.Code != null)
							.SelectMany(ap => QualifyingEncounterDuringMeasurementPeriod, (ap, enc) => new { ap, enc })
							.Select(a => new { a, scanRange = new DateRangeRef(a.enc.EffectiveTime.Low.Date.AddDays(-14), a.enc.EffectiveTime.Low.Date.AddDays(1).AddSeconds(-1)) })
							.Where(a => a.a.ap.During(a.scanRange))
							.Select(a => a.a.ap)
					.ToList())
				;
			}

			public List<AssessmentPerformedRef> AdultDepressionScreenings {
				// Applies the same pairing and 14-day window as the adolescent list, using the
				// adult screening code.
				get =>
					_adultDepressionScreenings ?? (_adultDepressionScreenings = 
						_patient.AssessmentPerformed.Where(ap => ap.HasActivityCode(AssessmentPerformed_AdultDepressionScreening) && ap.Result?.Code != null)
							.SelectMany(ap => QualifyingEncounterDuringMeasurementPeriod, (ap, enc) => new { ap, enc })
							.Select(a => new { a, scanRange = new DateRangeRef(a.enc.EffectiveTime.Low.Date.AddDays(-14), a.enc.EffectiveTime.Low.Date.AddDays(1).AddSeconds(-1)) })
							.Where(a => a.a.ap.During(a.scanRange))
							.Select(a => a.a.ap)
					.ToList())
				;
			}

			public List<ActivityRef> FollowUpInterventionForPositiveAdolescentDepressionScreening {
				// Merges medication orders, referral orders and performed interventions, each
				// filtered to its adolescent value set. The first Union names the common
				// ResultActivityRef type so the sources can combine. No date or encounter limit is
				// applied here; that happens in the positive-with-follow-up check.
				get =>
					_followUpInterventionForPositiveAdolescentDepressionScreening ?? (_followUpInterventionForPositiveAdolescentDepressionScreening = 
						_patient.MedicationsOrdered.Where(mo => mo.HasActivity(MedicationOrder_AdolescentDepressionMedications)).Union<ResultActivityRef>(_patient.InterventionOrders.Where(io => io.HasActivity(InterventionOrder_ReferralForAdolescentDepression))).Union(_patient.InterventionPerformed.Where(ip => ip.HasActivity(InterventionPerformed_FollowUpAdolescentDepression)))
					.ToList<ActivityRef>())
				;
			}

			public List<ActivityRef> FollowUpInterventionForPositiveAdultDepressionScreening {
				// Builds the adult counterpart of the follow-up list, drawing on the same three
				// sources with the adult value sets.
				get =>
					_followUpInterventionForPositiveAdultDepressionScreening ?? (_followUpInterventionForPositiveAdultDepressionScreening = 
						_patient.MedicationsOrdered.Where(mo => mo.HasActivity(MedicationOrder_AdultDepressionMedications)).Union<ResultActivityRef>(_patient.InterventionOrders.Where(io => io.HasActivity(InterventionOrder_ReferralForAdultDepression))).Union(_patient.InterventionPerformed.Where(ip => ip.HasActivity(InterventionPerformed_FollowUpAdultDepression)))
					.ToList<ActivityRef>())
				;
			}

			/// <summary>
			/// Only non-negated entries count as a screening done, since declined entries also sit
			/// in this list.
			/// </summary>
			public bool HasAdolescentDepressionScreening =>
				AdolescentDepressionScreenings.Any(ap => !ap.Negation)
			;

			public bool HasAdultDepressionScreening =>
				AdultDepressionScreenings.Any(ap => !ap.Negation)
			;

			/// <summary>
			/// Looks for any diagnosis in the bipolar value set that StartsBeforeEnd against at
			/// least one qualifying encounter. No lower bound such as the period start is applied.
			/// </summary>
			public bool HasHistoryOfBipolarDiagnosisBeforeQualifyingEncounter =>
				_patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_BipolarDisorder) && QualifyingEncounterDuringMeasurementPeriod.Any(enc => d.StartsBeforeEnd(enc)))
			;

			/// <summary>
			/// Requires a negated adolescent screening whose reason is the declined-situation code
			/// or in the medical-reason value set, starting during one of _encounters. It uses
			/// _encounters rather than the qualifying list, so that list's code and period filters
			/// do not apply.
			/// </summary>
			public bool HasMedicalOrPatientReasonForNotScreeningAdolescentForDepression =>
				_patient.AssessmentPerformed.Any(ap => ap.HasActivityCode(AssessmentPerformed_AdolescentDepressionScreeningCode) && ap.HasNegationReason(DepressionScreeningDeclinedSituation_Code, Notdone_MedicalReason) && _encounters.Any(enc => ap.StartsDuring(enc)))
			;

			public bool HasMedicalOrPatientReasonForNotScreeningAdultForDepression =>
				_patient.AssessmentPerformed.Any(ap => ap.HasActivityCode(AssessmentPerformed_AdultDepressionScreening) && ap.HasNegationReason(DepressionScreeningDeclinedSituation_Code, Notdone_MedicalReason) && _encounters.Any(enc => ap.StartsDuring(enc)))
			;

			public bool HasMostRecentAdolescentScreeningNegative =>
				MostRecentAdolescentDepressionScreening.HasResultCode(Result_DepressionScreeningNegativeCode)
			;

			public bool HasMostRecentAdultDepressionScreeningNegative =>
				MostRecentAdultDepressionScreening.HasResultCode(Result_DepressionScreeningNegativeCode)
			;

			/// <summary>
			/// Picks the latest entry by start time among the encounter-linked screenings. OrderBy
			/// is stable, so among equal start times the last in list order wins. An empty list
			/// yields null, and because null also marks the field as uncached, that case is
			/// recomputed on every read.
			/// </summary>
			public AssessmentPerformedRef MostRecentAdolescentDepressionScreening =>
				_mostRecentAdolescentDepressionScreening ?? (_mostRecentAdolescentDepressionScreening = AdolescentDepressionScreenings.OrderBy(ap => ap.EffectiveTime.Low).LastOrDefault())
			;

			/// <summary>
			/// Passes only if a qualifying encounter's 14-day window holds the latest screening,
			/// and some adolescent follow-up lies within the period and either within that
			/// encounter or within its follow-up window. That window runs from midnight two days
			/// before the encounter's end date to 23:59:59 on the end date. Example: an encounter
			/// ending on day 20 accepts follow-ups from 00:00 on day 18 to 23:59:59 on day 20.
			/// </summary>
			public bool MostRecentAdolescentDepressionScreeningPositiveAndFollowUpProvided =>
				MostRecentAdolescentDepressionScreening != null && MostRecentAdolescentDepressionScreening.HasResultCode(Result_DepressionScreeningPositiveCode) && QualifyingEncounterDuringMeasurementPeriod.Select(enc => new { enc, screeningRange = new DateRangeRef(enc.EffectiveTime.Low.Date.AddDays(-14), enc.EffectiveTime.Low.Date.AddDays(1).AddSeconds(-1)) }).Select(a => new { a, followUpRange = new DateRangeRef(a.enc.EffectiveTime.High.Value.Date.AddDays(-2), a.enc.EffectiveTime.High.Value.Date.AddDays(1).AddSeconds(-1)) }).Where(a => MostRecentAdolescentDepressionScreening.During(a.a.screeningRange)).SelectMany(a => FollowUpInterventionForPositiveAdolescentDepressionScreening, (a, followUp) => new { a, followUp }).Where(a => a.followUp.During(_period) && (a.followUp.During(a.a.a.enc) || a.followUp.During(a.a.followUpRange))).Select(a => a.a.a.enc).Any()
			;

			public AssessmentPerformedRef MostRecentAdultDepressionScreening =>
				_mostRecentAdultDepressionScreening ?? (_mostRecentAdultDepressionScreening = AdultDepressionScreenings.OrderBy(ap => ap.EffectiveTime.Low).LastOrDefault())
			;

			/// <summary>
			/// Applies the same windows and conditions as the adolescent check, using the adult
			/// screening and adult follow-up lists.
			/// </summary>
			public bool MostRecentAdultDepressionScreeningPositiveAndFollowUpProvided =>
				MostRecentAdultDepressionScreening != null && MostRecentAdultDepressionScreening.HasResultCode(Result_DepressionScreeningPositiveCode) && QualifyingEncounterDuringMeasurementPeriod.Select(enc => new { enc, screeningRange = new DateRangeRef(enc.EffectiveTime.Low.Date.AddDays(-14), enc.EffectiveTime.Low.Date.AddDays(1).AddSeconds(-1)) }).Select(a => new { a, followUpRange = new DateRangeRef(a.enc.EffectiveTime.High.Value.Date.AddDays(-2), a.enc.EffectiveTime.High.Value.Date.AddDays(1).AddSeconds(-1)) }).Where(a => MostRecentAdultDepressionScreening.During(a.a.screeningRange)).SelectMany(a => FollowUpInterventionForPositiveAdultDepressionScreening, (a, followUp) => new { a, followUp }).Where(a => a.followUp.During(_period) && (a.followUp.During(a.a.a.enc) || a.followUp.During(a.a.followUpRange))).Select(a => a.a.a.enc).Any()
			;

			public bool PatientAge12To16YearsAtStartOfMeasurementPeriod =>
				_patient.AgeAtStart(_period).Between(12, 16)
			;

			/// <summary>
			/// Together with the bands on either side, this sorts a patient aged 12 or over into
			/// exactly one numerator clause.
			/// </summary>
			public bool PatientAge17YearsAtStartOfMeasurementPeriod =>
				_patient.AgeAtStart(_period) == 17
			;

			public bool PatientAge18YearsOrOlderAtStartOfMeasurementPeriod =>
				_patient.AgeAtStart(_period) >= 18
			;

			/// <summary>
			/// Built through the base GetOrBuild, keyed by the property's own name.
			/// </summary>
			public List<EncounterRef> QualifyingEncounterDuringMeasurementPeriod =>
				GetOrBuild(new QueryBuilder(_buildQualifyingEncounterDuringMeasurementPeriod), "QualifyingEncounterDuringMeasurementPeriod")
			;
			private List<EncounterRef> _buildQualifyingEncounterDuringMeasurementPeriod()
			{
				var list = new List<EncounterRef>();
				// Keeps encounters during the period that match any of the three encounter value
				// sets: depression screening encounters, physical therapy evaluations and
				// telephone visits.
				list.AddRange(_encounters
					.Where(enc => enc.During(_period) && enc.HasActivity(EncounterPerformed_EncounterToScreenForDepression, EncounterPerformed_PhysicalTherapyEvaluation, EncounterPerformed_TelephoneVisits))
				);
				return list;
			}
		}
	}
}
