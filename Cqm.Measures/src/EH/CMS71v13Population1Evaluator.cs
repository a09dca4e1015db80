/*
 * Scores one patient for a proportion measure by testing inpatient encounters for value-set
 * membership and counting the encounters that qualify at each population stage. PatientPopulation
 * stores a candidate encounter list in result.Encounters under a fixed key. Each later method
 * reads that same list, narrows it or counts from it, and sets its own population count.
 * Denominator replaces the list with the encounters it keeps, and DenominatorExclusion and
 * Numerator remove the encounters they count. DenominatorException only counts, so what each stage
 * sees depends on which stages have already run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cqm.Models.Core;
using Cqm.Models.Qrda;

using Cqm.Measures.Utils;



namespace Cqm.Measures.EH {
	public class CMS71v13Population1Evaluator : LogicEvaluator {
		/// <summary>
		/// Value-set identifiers are matched against the ValueSets of each item's code, so
		/// membership in a set decides every test below. Diagnosis_HistoryOfAtrialAblation and
		/// AssessmentPerformed_HistoryOfAtrialAblation hold the same string, so checks made with
		/// either name behave the same.
		/// </summary>
		private const string Diagnosis_AtrialFibrillationFlutter = "2.16.840.1.113883.3.117.1.7.1.202";
		private const string Diagnosis_HemorrhagicStroke = "2.16.840.1.113883.3.117.1.7.1.212";
		private const string Diagnosis_IschemicStroke = "2.16.840.1.113883.3.117.1.7.1.247";
		private const string Diagnosis_HistoryOfAtrialAblation = "2.16.840.1.113762.1.4.1110.76";
		private const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
		private const string EncounterPerformed_NonElectiveInpatient = "2.16.840.1.113883.3.117.1.7.1.424";
		private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
		private const string ComfortMeasures_ValueSet = "1.3.6.1.4.1.33895.1.3.0.45";
		private const string Notdone_MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473";
		private const string Notdone_PatientRefusal = "2.16.840.1.113883.3.117.1.7.1.93";
		private const string MedicationDischarge_AnticoagulantTherapy = "2.16.840.1.113883.3.117.1.7.1.200";
		private const string ProcedurePerformed_AtrialAblation = "2.16.840.1.113883.3.117.1.7.1.203";
		private const string Dischargestatus_DischargedtoHomeforHospiceCare = "2.16.840.1.113883.3.117.1.7.1.209";
		private const string Dischargestatus_DischargedtoHealthCareFacilityforHospiceCare = "2.16.840.1.113883.3.117.1.7.1.207";
		private const string Dischargestatus_LeftAgainstMedicalAdvice = "2.16.840.1.113883.3.117.1.7.1.308";
		private const string Dischargestatus_PatientExpired = "2.16.840.1.113883.3.117.1.7.1.309";
		private const string Dischargestatus_DischargeToAcuteCareFacility = "2.16.840.1.113883.3.117.1.7.1.87";
		private const string AssessmentPerformed_HistoryOfAtrialAblation = "2.16.840.1.113762.1.4.1110.76";
		/// <summary>
		/// Key for the shared encounter list in result.Encounters; every stage reads or writes the
		/// list under this exact string.
		/// </summary>
		private const string OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter = "Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter";
		
		public CMS71v13Population1Evaluator() {
			Name = "Population1";
		}
		
		/// <summary>
		/// Selects non-elective inpatient encounters that pass LengthOfStay with 120 and
		/// TemporalBound.Low and that end during the measurement period (b). It then counts those
		/// that also pass the age and principal-diagnosis tests (c).
		/// </summary>
		public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result) {
			// EncounterWithConditions  = SDE Ethnicity, SDE Race, SDE Sex, Encounter Performed: Non-Elective Inpatient Encounter,
			var b = patient.EncountersPerformed.Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NonElectiveInpatient) && LengthOfStayExtensions.LengthOfStay((enc), 120, TemporalBound.Low, true) && TemporalOps.EndsDuring(enc, period)).ToList();
			// Keeps encounters whose start falls at least 18 years after birth, as tested by
			// StartsBeforeStart, and whose principal diagnosis is in the ischemic or hemorrhagic
			// stroke set; a null PrincipalDiagnosis drops the encounter.
			var c = b.Where(enc => TemporalOps.StartsBeforeStart(patient.Birth, enc, TemporalUnit.Year, TemporalBound.Low, 18, true)).Where(enc => enc.PrincipalDiagnosis != null && (enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke) || enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_HemorrhagicStroke))).ToList();
			if (c.Count>0) {
				// The full list b is stored, not c, so Denominator repeats the age and diagnosis
				// tests. Example: three encounters in b with one stroke principal diagnosis give a
				// patient population of 1 and a stored list of three. Nothing is stored when c is
				// empty.
				result.Encounters.Add(OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter, b.ToList());
				result.SetPatientPopulation((uint)c.Count);
			}
		}
		
		public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result) {

			// Keeps adult encounters with an ischemic-stroke principal diagnosis that pass the
			// atrial check below; the literal value set is the same string as
			// Diagnosis_HistoryOfAtrialAblation.
			var b = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter].Where(enc => TemporalOps.StartsBeforeStart(patient.Birth, enc, TemporalUnit.Year, TemporalBound.Low, 18, true) && enc.PrincipalDiagnosis != null && enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke)).ToList().Where(enc => {
				// The nested branches amount to an OR, keeping the encounter if any of these
				// exists: an ablation procedure or ablation-history diagnosis starting before the
				// encounter starts; an atrial fibrillation diagnosis starting before or concurrent
				// with its end; atrial fibrillation in the encounter's own Diagnosis list; or an
				// ablation-history assessment starting before or concurrent with its end.
				if (!patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_AtrialAblation) && TemporalOps.StartsBeforeStart(pp, enc, TemporalUnit.Minute, TemporalBound.Low, 0, false)) && !patient.Diagnosis.Any(pp => pp.ActivityCode.ValueSets.Contains("2.16.840.1.113762.1.4.1110.76") && TemporalOps.StartsBeforeStart(pp, enc, TemporalUnit.Minute, TemporalBound.Low, 0, false)) && !patient.Diagnosis.Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_AtrialFibrillationFlutter) && (TemporalOps.StartsBeforeEnd(pa, enc, TemporalUnit.Minute, TemporalBound.Low, 0, false) || HospitalExtensions.ConcurrentWithEnd(pa, enc)))) {
					if (!enc.Diagnosis.Any(pap => ( pap).ActivityCode.ValueSets.Contains(Diagnosis_AtrialFibrillationFlutter))) {
						return patient.AssessmentPerformed.Any( pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_HistoryOfAtrialAblation) && (TemporalOps.StartsBeforeEnd(pa, enc, TemporalUnit.Minute, TemporalBound.Low, 0, false) || HospitalExtensions.ConcurrentWithEnd(pa, enc)));
					}
				}
				// Reached when one of the patient-level findings exists or the encounter itself
				// lists atrial fibrillation.
				return true;
			}).ToList();
			if (b.Count>0) {
				// Overwrites the stored list so later stages start from the denominator
				// encounters. If none pass, the earlier list stays stored and no denominator is
				// set.
				result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter] = b;
				result.SetDenominator((uint)b.Count);
			}
		}
		
		public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result) {

			var b = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter].Where(enc => {
				// A null DischargeCode, or one outside all five discharge sets, falls through to
				// the comfort-measures test; a code in any of the five excludes the encounter
				// outright.
				if (enc.DischargeCode == null || !(enc.DischargeCode.ValueSets.Contains(Dischargestatus_PatientExpired) || enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargeToAcuteCareFacility) || enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargedtoHealthCareFacilityforHospiceCare) || enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargedtoHomeforHospiceCare) || enc.DischargeCode.ValueSets.Contains(Dischargestatus_LeftAgainstMedicalAdvice))) {
					// Comfort measures count when an order or a performed intervention starts
					// within the span that HospitalizationWithObservation returns for this
					// encounter.
					return patient.InterventionOrders.Any(io => io.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) && TemporalOps.StartsDuring(io, patient.HospitalizationWithObservation(enc))) || patient.InterventionPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) && TemporalOps.StartsDuring(ip, patient.HospitalizationWithObservation(enc)));
				}
				return true;
			}).ToList();
			if (b.Count>0) {
				result.SetDenominatorExclusion((uint)b.Count);
				// Excluded encounters are removed so stages that read the list afterward do not
				// count them.
				foreach (EncounterRef t in b) {
					result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter].Remove(t);
				}
			}
		}
		
		public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result) {

			// An encounter meets the numerator when a non-negated discharge medication in the
			// anticoagulant set starts during it; one such medication is enough.
			var b = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter].Where(enc => 
patient.MedicationsDischarge.Any(md => md.ActivityCode.ValueSets.Contains(MedicationDischarge_AnticoagulantTherapy) && !(md ).Negation && TemporalOps.StartsDuring(md, enc))).ToList();
			if (b.Count>0) {
				result.SetNumerator((uint)b.Count);
				// Met encounters are removed, so a DenominatorException run afterward sees only
				// encounters outside the numerator.
				foreach (EncounterRef t in b) {
					result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter].Remove(t);
				}
			}
		}
		
		public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result) {

			// Counts encounters that have a negated anticoagulant discharge medication starting
			// during them, with a negation reason of medical reason or patient refusal.
			var b = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter].Where(enc => patient.MedicationsDischarge.Any(md => {
				if ((md ).Negation && md.ActivityCode.ValueSets.Contains(MedicationDischarge_AnticoagulantTherapy)) {
					// A missing NegationReason or ReasonCode keeps the medication from qualifying,
					// through the null-conditional check.
					if ((md ).NegationReason?.ReasonCode != null) {
						if ((md ).NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason) || (md ).NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal)) {
							return TemporalOps.StartsDuring(md, enc);
						}
					}
				}
				return false;
			})).ToList();
			if (b.Count>0) {
				// Unlike the exclusion and numerator stages, encounters counted here stay in the
				// list.
				result.SetDenominatorException((uint)b.Count);
			}
		}
		
	}
}
