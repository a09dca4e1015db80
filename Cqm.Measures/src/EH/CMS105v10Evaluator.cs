/*
 * Evaluates a proportion measure per inpatient episode with the same step structure as CMS104v10,
 * but with statin value sets. CMS105v10Evaluator registers one population evaluator, whose methods
 * share one encounter list in result.Encounters under a fixed key. PatientPopulation builds that
 * list, and Denominator narrows it to ischemic-stroke diagnoses. DenominatorExclusion and
 * Numerator count and remove encounters, and DenominatorException counts from what remains. The
 * exception step adds allergy checks and an LDL-c result threshold to the negated-medication
 * check.
 */
using Cqm.Models.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Security.Principal;
using Cqm.Measures.Utils;
using Cqm.Models.Qrda;
using static Cqm.Measures.Utils.PatientEvaluatorExtension;


/// <summary>
/// CMS105v10: Discharged on Statin Medication
/// </summary>
namespace Cqm.Measures.EH
{
	public class CMS105v10Evaluator : MeasureEvaluator
	{
		public CMS105v10Evaluator() : base()
		{
			MeasureId = "CMS105v10";
			Scoring = MeasureScoring.Proportion;
			Subject = MeasureSubject.Episode;

			AddLogic(new CMS105v10Population1Evaluator());

		}
	}

	public class CMS105v10Population1Evaluator : LogicEvaluator
	{

		/// <summary>
		/// These are value-set identifiers, matched by membership in each code's ValueSets
		/// collection.
		/// </summary>
		private const string Diagnosis_HemorrhagicStroke = "2.16.840.1.113883.3.117.1.7.1.212";
		private const string Diagnosis_IschemicStroke = "2.16.840.1.113883.3.117.1.7.1.247";
		private const string EncounterPerformed_NonElectiveInpatient = "2.16.840.1.113883.3.117.1.7.1.424";
		private const string Notdone_MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473";
		private const string Notdone_PatientRefusal = "2.16.840.1.113883.3.117.1.7.1.93";
		private const string ComfortMeasures_ValueSet = "1.3.6.1.4.1.33895.1.3.0.45";
		private const string MedicationDischarge_StatinGrouper = "2.16.840.1.113762.1.4.1110.19";
		private const string LaboratoryTestResult_LDLcTest = "2.16.840.1.113883.3.117.1.7.1.215";
		private const string AllergyIntolerance_StatinAllergen = "2.16.840.1.113762.1.4.1110.42";
		private const string Dischargestatus_DischargedtoHomeforHospiceCare = "2.16.840.1.113883.3.117.1.7.1.209";
		private const string Dischargestatus_DischargedtoHealthCareFacilityforHospiceCare = "2.16.840.1.113883.3.117.1.7.1.207";
		private const string Dischargestatus_LeftAgainstMedicalAdvice = "2.16.840.1.113883.3.117.1.7.1.308";
		private const string Dischargestatus_PatientExpired = "2.16.840.1.113883.3.117.1.7.1.309";
		private const string Dischargestatus_DischargeToAcuteCareFacility = "2.16.840.1.113883.3.117.1.7.1.87";
		/// <summary>
		/// This is the key under which every population method reads and replaces the shared
		/// encounter list.
		/// </summary>
		private const string OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter = "Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter";

		public CMS105v10Population1Evaluator() : base()
		{
			Name = "Population1";
		}

		public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// The two Where filters run as one chain. An encounter must pass the length-of-stay,
			// period-end and value-set test, and then the birth comparison and stroke-diagnosis
			// test.
			List<EncounterRef> encounters = patient.EncountersPerformed
				.Where(enc => 
					LengthOfStayExtensions.LengthOfStay(enc, 120, TemporalBound.Low, true) &&
					TemporalOps.EndsDuring(enc, period) &&
					enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NonElectiveInpatient))
				.Where(enc => 
					TemporalOps.StartsBeforeStart(patient.Birth, enc, TemporalUnit.Year, TemporalBound.Low, 18, true) &&
					enc.PrincipalDiagnosis != null && 
					(enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke) || 
					 enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_HemorrhagicStroke)))
				.ToList();

			if (encounters.Count > 0)
			{
				// The list is stored only when it is non-empty, so the key exists only for
				// patients with at least one qualifying encounter.
				result.Encounters.Add(OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter, encounters);
				result.SetPatientPopulation((uint)encounters.Count);
			}
		}

		public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// This keeps ischemic-stroke principal diagnoses and drops encounters that are only in
			// the hemorrhagic set.
			List<EncounterRef> encounters = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter]
				.Where(enc => 
					enc.PrincipalDiagnosis != null && 
					enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke))
				.ToList();

			if (encounters.Count > 0)
			{
				// Replacing the stored list restricts the exclusion, numerator and exception steps
				// to denominator encounters.
				result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter] = encounters;
				result.SetDenominator((uint)encounters.Count);
			}
		}

		public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// This is the stored list itself, so the removals below carry into Numerator and
			// DenominatorException.
			List<EncounterRef> encounters = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter];

			// An encounter is excluded for any of the five discharge statuses, or for a
			// comfort-measures order or performed intervention starting within
			// HospitalizationWithObservation. Joining the conditions with || counts each encounter
			// once.
			List<EncounterRef> exclusions = encounters
				.Where(enc =>
					(enc.DischargeCode != null && 
					(enc.DischargeCode.ValueSets.Contains(Dischargestatus_PatientExpired) ||
					enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargeToAcuteCareFacility) ||
					enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargedtoHealthCareFacilityforHospiceCare) ||
					enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargedtoHomeforHospiceCare) ||
					enc.DischargeCode.ValueSets.Contains(Dischargestatus_LeftAgainstMedicalAdvice))) ||
					patient.InterventionOrders.Any(io =>
						io.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) &&
						TemporalOps.StartsDuring(io, patient.HospitalizationWithObservation(enc))) || 
					patient.InterventionPerformed.Any(ip =>
						ip.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) &&
						TemporalOps.StartsDuring(ip, patient.HospitalizationWithObservation(enc))))
				.ToList();

			if (exclusions.Count > 0)
			{
				// Example: four encounters, two of which match a discharge status or comfort
				// measure, give an exclusion count of 2 and leave two encounters for Numerator.
				result.SetDenominatorExclusion((uint)exclusions.Count);
				foreach (var exclusion in exclusions)
				{
					result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter].Remove(exclusion);
				}
			}
		}


		public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			List<EncounterRef> encounters = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter];

			// Unlike CMS104v10, a qualifying discharge statin must also have no NegationReason. A
			// record with Negation false but an attached reason does not count.
			List<EncounterRef> numerators = encounters
				.Where(enc =>
					patient.MedicationsDischarge.Any(md =>
						md.Negation == false &&
						md.NegationReason == null && 
						TemporalOps.StartsDuring(md, enc) &&
						md.ActivityCode.ValueSets.Contains(MedicationDischarge_StatinGrouper))
				)
				.ToList();

			if (numerators.Count > 0)
			{
				foreach (var encounter in numerators)
				{
					// Removing numerator encounters keeps a later DenominatorException from
					// counting them again.
					result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter].Remove(encounter);
				}
				result.SetNumerator((uint)numerators.Count);
			}
		}

		public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// An encounter is an exception if any of four branches holds: a medication allergy, an
			// allergy/intolerance record, a negated statin discharge with a not-done reason, or a
			// low LDL-c result. The || joins make it count once.
			List<EncounterRef> encounters = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter]
				.Where(enc =>
					patient.MedicationAllergies.Any(ma =>
						ma.ActivityCode.ValueSets.Contains(AllergyIntolerance_StatinAllergen) &&
						(TemporalOps.StartsBeforeEnd(ma, enc, TemporalUnit.Minute, TemporalBound.Low, 0, false) ||
						HospitalExtensions.ConcurrentWithEnd(ma, enc)))
					||
					patient.AllergyIntolerance.Any(ma =>
						ma.ActivityCode.ValueSets.Contains(AllergyIntolerance_StatinAllergen) &&
						(TemporalOps.StartsBeforeEnd(ma, enc, TemporalUnit.Minute, TemporalBound.Low, 0, false) ||
						HospitalExtensions.ConcurrentWithEnd(ma, enc)))
					||
					patient.MedicationsDischarge.Any(md =>
						md.Negation == true && TemporalOps.StartsDuring(md, enc) && 
						md.ActivityCode.ValueSets.Contains(MedicationDischarge_StatinGrouper) &&
						md.NegationReason?.ReasonCode != null &&
						(md.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason) ||
						 md.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal)))
					||
					patient.LaboratoryTestPerformed.Any(ltr =>
						ltr.Result != null && !ltr.Result.IsTypeST &&
						!string.IsNullOrEmpty(ltr.Result.Value) && ltr.ActivityCode.ValueSets.Contains(LaboratoryTestResult_LDLcTest) 
						&& (TemporalOps.StartsDuring(ltr, enc) ||
						   TemporalOps.EndsBeforeStart(ltr, enc, TemporalUnit.Day, TemporalBound.High, 30, true)) &&
						double.TryParse(ltr.Result.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var ltrValue) &&
						ltrValue < 70)
				)
				.ToList();

			if (encounters.Count > 0)
			{
				// Exceptions are only counted; the shared list is not changed.
				result.SetDenominatorException((uint)encounters.Count);
			}
		}
	}
}
