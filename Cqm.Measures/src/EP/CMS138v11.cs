/*
 * Builds a patient-based proportion measure from three population evaluators, each run by the base
 * MeasureEvaluator against one patient and measurement period. Population1 and Population2 use the
 * same initial-population test: an age check plus counts of qualifying encounters during the
 * period. Both exclude patients with hospice care in the period. Population1 counts a patient in
 * its numerator when the latest tobacco screening in the period has a user or non-user result.
 * Population2 keeps only screened tobacco users in its denominator and counts them when cessation
 * counseling or pharmacotherapy falls in a window that opens six months before the period.
 * Screening outcomes are stored in result.Results under string keys, and Population2's Denominator
 * reads its own entry back from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures;
using Cqm.Measures.Utils;

#nullable enable
#pragma warning disable CS1591
namespace Cqm.Measures.EP
{
	/// <summary>
	/// Top-level measure definition; it holds no patient logic itself and delegates to the
	/// registered population evaluators.
	/// </summary>
	public class CMS138v11Evaluator : MeasureEvaluator
	{
		public CMS138v11Evaluator()
		{
			// These three settings tell the base class to score one patient at a time as a
			// proportion.
			MeasureId = "CMS138v11";
			Subject = MeasureSubject.Patient;
			Scoring = MeasureScoring.Proportion;

			// Registration order sets the order of the evaluator's population list; each evaluator
			// names itself through its own constructor.
			AddLogic(new CMS138v11Population1Evaluator());
			AddLogic(new CMS138v11Population2Evaluator());
			AddLogic(new CMS138v11Population3Evaluator());
		}
	}

	/// <summary>
	/// Population that scores whether adult patients with qualifying visits had a tobacco screening
	/// with a usable result during the period.
	/// </summary>
	public class CMS138v11Population1Evaluator : LogicEvaluator
	{
		protected const string Diagnosis_LimitedLifeExpentancy = "2.16.840.1.113883.3.526.3.1259";
		const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
		/// <summary>
		/// This constant and the one below it, and EncounterPerformed_PostoperativeFollowupVisit,
		/// are compared against ActivityCode.Code directly; the other encounter constants are
		/// matched by value-set membership.
		/// </summary>
		const string EncounterPerformed_HealthBehavioralAssessmentInterventionIndividual = "96158";
		const string EncounterPerformed_HealthBehavioralAssessmentReassessment = "96156";
		const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
		const string EncounterPerformed_OccupationalTherapyEvaluation = "2.16.840.1.113883.3.526.3.1011";
		const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
		const string EncounterPerformed_OpthalmologicalServices = "2.16.840.1.113883.3.526.3.1285";
		const string EncounterPerformed_PhysicalTherapyEvaluation = "2.16.840.1.113883.3.526.3.1022";
		const string EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1025";
		const string EncounterPerformed_PreventiveCareServices_GroupCounseling = "2.16.840.1.113883.3.464.1003.101.12.1027";
		const string EncounterPerformed_PreventiveCareServices_Other = "2.16.840.1.113883.3.464.1003.101.12.1030";
		const string EncounterPerformed_PreventiveCareServices_IndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
		const string EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1023";
		const string EncounterPerformed_PsychVisit_DiagnosticEvaluation = "2.16.840.1.113883.3.526.3.1492";
		const string EncounterPerformed_PsychVisit_Psychotherapy = "2.16.840.1.113883.3.526.3.1496";
		const string EncounterPerformed_Psychoanalysis = "2.16.840.1.113883.3.526.3.1141";
		const string EncounterPerformed_SpeechHearingEvaluation = "2.16.840.1.113883.3.526.3.1530";
		const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
		const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
		const string EncounterPerformed_PostoperativeFollowupVisit = "99024";
		protected const string InterventionPerformed_TobaccoUseCessationCounseling = "2.16.840.1.113883.3.526.3.509";
		protected const string Medication_TobaccoUseCessationPharmacotherapy = "2.16.840.1.113883.3.526.3.1190";
		protected const string Result_TobaccoNonUser = "2.16.840.1.113883.3.526.3.1189";
		protected const string Result_TobaccoUser = "2.16.840.1.113883.3.526.3.1170";
		protected const string Notdone_MedicalReason = "2.16.840.1.113883.3.526.3.1007";
		protected const string AssessmentPerformed_TobaccoUseScreening = "2.16.840.1.113883.3.526.3.1278";
		/// <summary>
		/// Dictionary-style keys for result.Results, not codes; the same strings are used by both
		/// populations so a stored screening can be looked up by key.
		/// </summary>
		protected const string TobaccoUseScreeningNonUser = "TobaccoUseScreeningNonUser";
		protected const string TobaccoUseScreeningUser = "TobaccoUseScreeningUser";

		public CMS138v11Population1Evaluator()
		{
			// The Name distinguishes this logic's output from the other populations registered on
			// the same measure.
			Name = "Population1";
		}
		public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// True when birth starts at least 18 years before the low bound of the period, under
			// TemporalOps.StartsBeforeStart with an 18-year offset and its inclusive flag.
			var varInitialPopulation1 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 18, true);
			// Counts encounters lying wholly within the period whose code or value set is in the
			// first group; an encounter matching several entries is still counted once.
			var varQualifyingEncounters1 = patient.EncountersPerformed.Count(enc => TemporalOps.During(enc, period) && (enc.ActivityCode.Code == EncounterPerformed_HealthBehavioralAssessmentInterventionIndividual || enc.ActivityCode.Code == EncounterPerformed_HealthBehavioralAssessmentReassessment || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OccupationalTherapyEvaluation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OpthalmologicalServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PhysicalTherapyEvaluation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisit_DiagnosticEvaluation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisit_Psychotherapy) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_Psychoanalysis) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_SpeechHearingEvaluation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)));
			// Second group of encounter types, which need only one occurrence. An encounter that
			// belongs to both groups adds to both counts.
			var varQualifyingEncounters2 = patient.EncountersPerformed.Count(enc => TemporalOps.During(enc, period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_GroupCounseling) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_Other) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_IndividualCounseling) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up) || enc.ActivityCode.Code == EncounterPerformed_PostoperativeFollowupVisit));
			if (varInitialPopulation1)
			{
				// Example: one office visit and one telephone visit give a first-group count of 2,
				// so the patient qualifies; a single office visit alone gives counts of 1 and 0
				// and does not qualify.
				if (varQualifyingEncounters1 >= 2 || varQualifyingEncounters2 >= 1)
				{
					result.SetPatientPopulation(1);
				}
			}
		}
		/// <summary>
		/// Hospice care overlapping the period removes the patient from the denominator regardless
		/// of screening data.
		/// </summary>
		public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			if (patient.HasHospice(period))
			{
				result.SetDenominatorExclusion(1);
			}
		}
		/// <summary>
		/// Only the single most recent qualifying screening decides the outcome; earlier screenings
		/// in the period are ignored even if they had a usable result.
		/// </summary>
		public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// Keeps non-negated screenings that start in the period and carry a result code, then
			// takes the one with the latest EffectiveTime.Low. MostRecent can return null when
			// nothing qualifies, hence the null-conditional checks that follow.
			var varQualifyingScreening = patient.AssessmentPerformed.Where(ap => !ap.Negation && ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_TobaccoUseScreening) && TemporalOps.StartsDuring(ap, period) && ap.Result?.Code is not null).MostRecent(mr => mr.EffectiveTime.Low);
			// Guards the empty case where no screening passed the filter.
			if (varQualifyingScreening?.Result?.Code is not null)
			{
				// A result code outside both value sets leaves the patient out of the numerator
				// even though a screening exists.
				if ((varQualifyingScreening.Result.Code.ValueSets.Contains(Result_TobaccoNonUser)) || (varQualifyingScreening.Result.Code.ValueSets.Contains(Result_TobaccoUser)))
				{
					// The non-user set is tested first, so a code that belongs to both sets is
					// recorded only under TobaccoUseScreeningNonUser.
					if (varQualifyingScreening.Result.Code.ValueSets.Contains(Result_TobaccoNonUser))
					{
						result.Results.Add(TobaccoUseScreeningNonUser, new List<ResultActivityRef>{ varQualifyingScreening });
					}
					else if (varQualifyingScreening.Result.Code.ValueSets.Contains(Result_TobaccoUser))
					{
						result.Results.Add(TobaccoUseScreeningUser, new List<ResultActivityRef>{ varQualifyingScreening });
					}
					// Both user and non-user outcomes count, since this population measures
					// whether screening happened, not its result.
					result.SetNumerator(1);
				}
			}
		}
	}

	/// <summary>
	/// Population restricted to screened tobacco users, scoring whether they received cessation
	/// counseling or pharmacotherapy.
	/// </summary>
	public class CMS138v11Population2Evaluator : LogicEvaluator
	{
		protected const string Diagnosis_LimitedLifeExpentancy = "2.16.840.1.113883.3.526.3.1259";
		/// <summary>
		/// An exact diagnosis code compared with ActivityCode.Code, not a value-set identifier.
		/// </summary>
		protected const string Diagnosis_TobaccoAbuseCounseling = "Z71.6";
		const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
		const string EncounterPerformed_HealthBehavioralAssessmentInterventionIndividual = "96158";
		const string EncounterPerformed_HealthBehavioralAssessmentReassessment = "96156";
		const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
		const string EncounterPerformed_OccupationalTherapyEvaluation = "2.16.840.1.113883.3.526.3.1011";
		const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
		const string EncounterPerformed_OpthalmologicalServices = "2.16.840.1.113883.3.526.3.1285";
		const string EncounterPerformed_PhysicalTherapyEvaluation = "2.16.840.1.113883.3.526.3.1022";
		const string EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1025";
		const string EncounterPerformed_PreventiveCareServices_GroupCounseling = "2.16.840.1.113883.3.464.1003.101.12.1027";
		const string EncounterPerformed_PreventiveCareServices_Other = "2.16.840.1.113883.3.464.1003.101.12.1030";
		const string EncounterPerformed_PreventiveCareServices_IndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
		const string EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1023";
		const string EncounterPerformed_PsychVisit_DiagnosticEvaluation = "2.16.840.1.113883.3.526.3.1492";
		const string EncounterPerformed_PsychVisit_Psychotherapy = "2.16.840.1.113883.3.526.3.1496";
		const string EncounterPerformed_Psychoanalysis = "2.16.840.1.113883.3.526.3.1141";
		const string EncounterPerformed_SpeechHearingEvaluation = "2.16.840.1.113883.3.526.3.1530";
		const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
		const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
		const string EncounterPerformed_PostoperativeFollowupVisit = "99024";
		protected const string InterventionPerformed_TobaccoUseCessationCounseling = "2.16.840.1.113883.3.526.3.509";
		protected const string Medication_TobaccoUseCessationPharmacotherapy = "2.16.840.1.113883.3.526.3.1190";
		protected const string Result_TobaccoNonUser = "2.16.840.1.113883.3.526.3.1189";
		protected const string Result_TobaccoUser = "2.16.840.1.113883.3.526.3.1170";
		protected const string Notdone_MedicalReason = "2.16.840.1.113883.3.526.3.1007";
		protected const string AssessmentPerformed_TobaccoUseScreening = "2.16.840.1.113883.3.526.3.1278";
		protected const string TobaccoUseScreeningNonUser = "TobaccoUseScreeningNonUser";
		protected const string TobaccoUseScreeningUser = "TobaccoUseScreeningUser";

		public CMS138v11Population2Evaluator()
		{
			Name = "Population2";
		}
		/// <summary>
		/// Same initial-population rule as Population1, with the 18-year age check and the two
		/// encounter-count thresholds.
		/// </summary>
		public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// Birth must start at least 18 years before the period's low bound, by the
			// TemporalOps.StartsBeforeStart rule.
			var varInitialPopulation2 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 18, true);
			var varQualifyingEncounters1 = patient.EncountersPerformed.Count(enc => TemporalOps.During(enc, period) && (enc.ActivityCode.Code == EncounterPerformed_HealthBehavioralAssessmentInterventionIndividual || enc.ActivityCode.Code == EncounterPerformed_HealthBehavioralAssessmentReassessment || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OccupationalTherapyEvaluation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OpthalmologicalServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PhysicalTherapyEvaluation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisit_DiagnosticEvaluation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisit_Psychotherapy) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_Psychoanalysis) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_SpeechHearingEvaluation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)));
			var varQualifyingEncounters2 = patient.EncountersPerformed.Count(enc => TemporalOps.During(enc, period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_GroupCounseling) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_Other) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_IndividualCounseling) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up) || enc.ActivityCode.Code == EncounterPerformed_PostoperativeFollowupVisit));
			if (varInitialPopulation2)
			{
				if (varQualifyingEncounters1 >= 2 || varQualifyingEncounters2 >= 1)
				{
					result.SetPatientPopulation(1);
				}
			}
		}
		/// <summary>
		/// Hospice care in the period excludes the patient, as in Population1.
		/// </summary>
		public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			if (patient.HasHospice(period))
			{
				result.SetDenominatorExclusion(1);
			}
		}
		/// <summary>
		/// Records the latest screening outcome in result.Results, then admits the patient to the
		/// denominator only if that outcome was a tobacco user.
		/// </summary>
		public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// Same selection as Population1: the latest non-negated screening starting in the
			// period with a result code, or null if none.
			var varQualifyingScreening = patient.AssessmentPerformed.Where(ap => !ap.Negation && ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_TobaccoUseScreening) && TemporalOps.StartsDuring(ap, period) && ap.Result?.Code is not null).MostRecent(mr => mr.EffectiveTime.Low);
			if (varQualifyingScreening?.Result?.Code is not null)
			{
				// Non-user is tested first, so a code in both sets is stored as non-user and the
				// patient does not enter the denominator.
				if (varQualifyingScreening.Result.Code.ValueSets.Contains(Result_TobaccoNonUser))
				{
					result.Results.Add(TobaccoUseScreeningNonUser, new List<ResultActivityRef>{ varQualifyingScreening });
				}
				else if (varQualifyingScreening.Result.Code.ValueSets.Contains(Result_TobaccoUser))
				{
					result.Results.Add(TobaccoUseScreeningUser, new List<ResultActivityRef>{ varQualifyingScreening });
				}
			}
			// Reads the entry back from result.Results rather than a local flag; it passes only
			// when the TobaccoUseScreeningUser key exists and its list has a non-null first
			// element.
			if (result.Results.ContainsKey(TobaccoUseScreeningUser) ? result.Results[TobaccoUseScreeningUser].FirstOrDefault() is not null : false)
			{
				result.SetDenominator(1);
			}
		}
		/// <summary>
		/// Counts the patient when any one of three cessation interventions falls within an
		/// extended look-back window.
		/// </summary>
		public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// The window runs from six months before the period's low bound to its high bound; a
			// 12-month period gives an 18-month window.
			var varInterval = new EventRef
			{
				EffectiveTime = new DateRangeRef
				{
					Low = period.EffectiveTime.Low.AddMonths(-6),
					High = period.EffectiveTime.High
				},
			};
			// Counseling counts when a non-negated intervention lies wholly within the window, or
			// when a diagnosis with the exact counseling code merely starts within it.
			var varCounselingProvided = patient.InterventionPerformed.Any(ip => ip.NegationReason is null && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_TobaccoUseCessationCounseling) && TemporalOps.During(ip, varInterval)) || patient.Diagnosis.Any(ip => ip.ActivityCode.Code == Diagnosis_TobaccoAbuseCounseling && TemporalOps.StartsDuring(ip, varInterval));
			// Orders need only start inside the window and must have no negation reason.
			var varPharmacotherapyOrdered = patient.MedicationsOrdered.Any(ip => ip.NegationReason is null && ip.ActivityCode.ValueSets.Contains(Medication_TobaccoUseCessationPharmacotherapy) && TemporalOps.StartsDuring(ip, varInterval));
			// Active medications must lie wholly within the window, which is stricter than the
			// start-only test used for orders.
			var varPharmacotherapyMedicationsActive = patient.MedicationsActive.Any(ip => ip.NegationReason is null && ip.ActivityCode.ValueSets.Contains(Medication_TobaccoUseCessationPharmacotherapy) && TemporalOps.During(ip, varInterval));
			// Any single source suffices; the three checks are combined with OR and are not
			// ranked.
			if (varCounselingProvided || varPharmacotherapyOrdered || varPharmacotherapyMedicationsActive)
			{
				result.SetNumerator(1);
			}
		}
	}

}
#pragma warning restore CS1591
