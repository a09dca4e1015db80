/*
 * Evaluates one proportion measure per inpatient episode. CMS104v10Evaluator sets the measure
 * identity and registers one population evaluator, which does all of the patient logic. That
 * evaluator keeps one encounter list in result.Encounters under a fixed key. PatientPopulation
 * creates the list, and Denominator narrows it to ischemic-stroke principal diagnoses.
 * DenominatorExclusion and Numerator then remove the encounters they count, and
 * DenominatorException counts from whatever is left. Each step after PatientPopulation reads that
 * key, so its counts depend on which steps already ran on the same LogicResult.
 */
using Cqm.Models.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Security.Principal;
using Cqm.Measures.Utils;
using Cqm.Models.Qrda;
using static Cqm.Measures.Utils.PatientEvaluatorExtension;


/// <summary>
/// CMS104v10: Discharged on Antithrombotic Therapy
/// </summary>
namespace Cqm.Measures.EH
{
	/// <summary>
	/// The constructor only sets MeasureId, Scoring and Subject, and hands all patient logic to the
	/// single evaluator added through AddLogic.
	/// </summary>
	public class CMS104v10Evaluator : MeasureEvaluator
	{
		public CMS104v10Evaluator() : base()
		{
			MeasureId = "CMS104v10";
			Scoring = MeasureScoring.Proportion;
			Subject = MeasureSubject.Episode;

			AddLogic(new CMS104v10Population1Evaluator());

		}
	}

	public class CMS104v10Population1Evaluator : LogicEvaluator
	{

		/// <summary>
		/// These are value-set identifiers. Each check asks whether a code's ValueSets collection
		/// contains one of them, so codes match by set membership rather than by code value.
		/// </summary>
		private const string Diagnosis_HemorrhagicStroke = "2.16.840.1.113883.3.117.1.7.1.212";
		private const string Diagnosis_IschemicStroke = "2.16.840.1.113883.3.117.1.7.1.247";
		private const string EncounterPerformed_NonElectiveInpatientEncounter = "2.16.840.1.113883.3.117.1.7.1.424";
		private const string InterventionComfortMeasures = "1.3.6.1.4.1.33895.1.3.0.45";
		private const string Notdone_MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473";
		private const string Notdone_PatientRefusal = "2.16.840.1.113883.3.117.1.7.1.93";
		private const string MedicationDischarge_PharmacologicalContraindicationsForAntithromboticTherapy = "2.16.840.1.113762.1.4.1110.52";
		private const string MedicationDischarge_AntithromboticTherapy = "2.16.840.1.113762.1.4.1110.62";
		private const string Dischargestatus_LeftAgainstMedicalAdvice = "2.16.840.1.113883.3.117.1.7.1.308";
		private const string Dischargestatus_DischargedtoHomeforHospiceCare = "2.16.840.1.113883.3.117.1.7.1.209";
		private const string Dischargestatus_DischargedHealthCareFacilityHospiceCare = "2.16.840.1.113883.3.117.1.7.1.207";
		private const string Dischargestatus_PatientExpired = "2.16.840.1.113883.3.117.1.7.1.309";
		private const string Dischargestatus_DischargeToAcuteCareFacility = "2.16.840.1.113883.3.117.1.7.1.87";
		/// <summary>
		/// This is the dictionary key of the shared encounter list. Every population method reads
		/// or writes the list under this exact string.
		/// </summary>
		private const string OccurrenceAEncounterPerformedNonElectiveInpatientEncounter = "Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter";

		public CMS104v10Population1Evaluator() : base()
		{
			Name = "Population1";
		}

		public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// The first pass keeps encounters that pass LengthOfStay with 120, TemporalBound.Low
			// and true, that end inside the measurement period, and that carry the non-elective
			// inpatient value set.
			List<EncounterRef> candidates = patient.EncountersPerformed
				.Where(enc => 
					LengthOfStayExtensions.LengthOfStay(enc, 120, TemporalBound.Low, true) &&
					TemporalOps.EndsDuring(enc, period) &&
					enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NonElectiveInpatientEncounter))
				.ToList();

			// The second pass applies the birth-to-start comparison with 18 and TemporalUnit.Year.
			// It also requires a principal diagnosis in either stroke value set, and the null
			// check drops encounters that have no principal diagnosis.
			List<EncounterRef> encounters = candidates
				.Where(enc => 
					TemporalOps.StartsBeforeStart(patient.Birth, enc, TemporalUnit.Year, TemporalBound.Low, 18, true) &&
					enc.PrincipalDiagnosis != null && 
					(enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke) || 
					 enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_HemorrhagicStroke)))
				.ToList();

			// When no encounter qualifies, nothing is stored under the key and no population count
			// is set.
			if (encounters.Any())
			{
				// This stores the narrowed list, so the stored list matches the population count.
				result.Encounters.Add(OccurrenceAEncounterPerformedNonElectiveInpatientEncounter, encounters);
				result.SetPatientPopulation((uint)encounters.Count);
			}
		}

		public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// This narrows the population list to ischemic-stroke principal diagnoses. An
			// encounter whose principal diagnosis is only in the hemorrhagic set passed the
			// population step but is dropped here.
			List<EncounterRef> encounters = result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter]
				.Where(enc => 
					enc.PrincipalDiagnosis != null && 
					enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke))
				.ToList();

			if (encounters.Count > 0)
			{
				// Replacing the stored list means the exclusion, numerator and exception steps
				// work only on denominator encounters.
				result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter] = encounters;
				result.SetDenominator((uint)encounters.Count);
			}
		}

		public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// This is the stored list itself, so removing from it below changes what Numerator and
			// DenominatorException read.
			List<EncounterRef> encounters = result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter];

			if (encounters.Count > 0)
			{
				// An encounter is excluded when a comfort-measures order or performed intervention
				// starts within its HospitalizationWithObservation interval. It is also excluded
				// when its discharge code is in any of the five discharge-status sets. Because the
				// conditions are joined with ||, an encounter matching several of them is still
				// counted once. ToList builds the exclusion list before any removal, so the loop
				// below never changes a list that is being enumerated.
				var exclusions = encounters.Where(enc =>
					patient.InterventionOrders.Any(io =>
						io.ActivityCode.ValueSets.Contains(InterventionComfortMeasures) &&
						TemporalOps.StartsDuring(io, patient.HospitalizationWithObservation(enc))) ||
					patient.InterventionPerformed.Any(ip =>
						ip.ActivityCode.ValueSets.Contains(InterventionComfortMeasures) &&
						TemporalOps.StartsDuring(ip, patient.HospitalizationWithObservation(enc))) ||
					(enc.DischargeCode != null && (
						enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargeToAcuteCareFacility) ||
						enc.DischargeCode.ValueSets.Contains(Dischargestatus_LeftAgainstMedicalAdvice) ||
						enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargedtoHomeforHospiceCare) ||
						enc.DischargeCode.ValueSets.Contains(Dischargestatus_PatientExpired) ||
						enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargedHealthCareFacilityHospiceCare)))
				).ToList();

				if (exclusions.Count > 0)
				{
					// Example: of three encounters, one has a comfort-measures order and an
					// expired discharge status, one left against medical advice, and one matches
					// nothing. The count is 2 and one encounter stays for Numerator.
					result.SetDenominatorExclusion((uint)exclusions.Count());
					foreach (var exclusion in exclusions)
					{
						result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter].Remove(exclusion);
					}
				}
			}
		}

		public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// An encounter qualifies when any non-negated discharge medication in the
			// antithrombotic set starts during the encounter itself. The count is per encounter,
			// so two such medications on one stay add 1.
			List<EncounterRef> encounters = result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter]
				.Where(enc =>
					patient.MedicationsDischarge.Any(md =>
						md.Negation == false &&
						md.ActivityCode.ValueSets.Contains(MedicationDischarge_AntithromboticTherapy) &&
						TemporalOps.StartsDuring(md, enc))
				)
				.ToList();

			if (encounters.Count > 0)
			{
				foreach (var encounter in encounters)
				{
					// Numerator encounters are removed so that a later DenominatorException sees
					// only encounters that did not meet the numerator.
					result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter].Remove(encounter);
				}
				result.SetNumerator((uint)encounters.Count);
			}
		}

		public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// An exception is a negated antithrombotic discharge medication starting during the
			// encounter whose reason code is in either not-done set. A non-negated
			// contraindication medication starting during HospitalizationWithObservation also
			// counts. A negation with no reason or reason code makes the ?. check false, so it
			// does not qualify.
			List<EncounterRef> encounters = result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter]
				.Where(enc =>
					patient.MedicationsDischarge.Any(md =>
						md.Negation == true && md.ActivityCode.ValueSets.Contains(MedicationDischarge_AntithromboticTherapy) &&
						md.NegationReason?.ReasonCode != null  &&
						(md.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason) ||
						 md.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal)) &&
						TemporalOps.StartsDuring(md, enc)) ||
					patient.MedicationsDischarge.Any(ma =>
						ma.Negation == false &&
						ma.ActivityCode.ValueSets.Contains(MedicationDischarge_PharmacologicalContraindicationsForAntithromboticTherapy) &&
						TemporalOps.StartsDuring(ma, patient.HospitalizationWithObservation(enc)))
				)
				.ToList();

			if (encounters.Count > 0)
			{
				// Only the count is recorded; the shared list is left as it is.
				result.SetDenominatorException((uint)encounters.Count);
			}
		}
	}
}
