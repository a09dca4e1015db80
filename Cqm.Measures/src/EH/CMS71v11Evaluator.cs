/*
 * Defines measure CMS71v11 as an episode-based proportion measure, with one population evaluator
 * over non-elective inpatient encounters. PatientPopulation stores a copy of qualifying encounters
 * under a fixed key in result.Encounters. Denominator replaces that entry with a narrower list,
 * and DenominatorExclusion and Numerator remove matched encounters from it, so each stage depends
 * on what earlier stages left. DenominatorException counts from the remaining list without
 * removing anything. Every later method indexes the key directly, so PatientPopulation must have
 * stored a list first.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
namespace Cqm.Measures.EH;
public class CMS71v11Evaluator : MeasureEvaluator
{
	public CMS71v11Evaluator()
	{
		MeasureId = "CMS71v11";
		Scoring = MeasureScoring.Proportion;
		Subject = MeasureSubject.Episode;
		AddLogic(new CMS71v11Population1Evaluator());
	}
}
public class CMS71v11Population1Evaluator : LogicEvaluator
{
	private const string Diagnosis_AtrialFibrillationFlutter = "2.16.840.1.113883.3.117.1.7.1.202";
	private const string Diagnosis_HemorrhagicStroke = "2.16.840.1.113883.3.117.1.7.1.212";
	private const string Diagnosis_IschemicStroke = "2.16.840.1.113883.3.117.1.7.1.247";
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
	private const string OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter = "Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter";
	public CMS71v11Population1Evaluator()
	{
		Name = "Population1";
	}
	public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		// The first pass keeps encounters in the non-elective inpatient value set that pass
		// LengthOfStay with 120 and an inclusive low bound and that end during the measurement
		// period.
		List<EncounterRef> list = (from enc in patient.EncountersPerformed
			where enc.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.424") && enc.LengthOfStay(120, TemporalBound.Low, inclusive: true) && enc.EndsDuring(period)
			select enc).ToList();
		// The second pass adds the 18-year birth test and requires a principal diagnosis in the
		// ischemic or hemorrhagic stroke value set; a null PrincipalDiagnosis fails.
		List<EncounterRef> list2 = (from enc in list
			where patient.Birth.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.Low, 18, true)
			select enc into enc
			where enc.PrincipalDiagnosis != null && (enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.247") || enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.212"))
			select enc).ToList();
		// When no encounter passes both filters, nothing is stored or counted.
		if (list2.Count > 0)
		{
			result.Encounters.Add("Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter", list.ToList());
			result.SetPatientPopulation((uint)list2.Count);
		}
	}
	public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		// Re-applies the age test and limits the principal diagnosis to the ischemic stroke value
		// set. It then requires one of three things: an atrial ablation starting before the
		// encounter starts, an atrial fibrillation or flutter diagnosis starting before or
		// concurrent with the encounter's end, or that diagnosis listed on the encounter with no
		// timing test.
		List<EncounterRef> list = (from enc in result.Encounters["Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter"]
			where patient.Birth.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.Low, 18, true) && enc.PrincipalDiagnosis != null && enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.247")
			select enc into enc
			where patient.ProceduresPerformed.Any((ProcedureRef pp) => pp.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.203") && pp.StartsBeforeStart(enc, TemporalUnit.Minute, TemporalBound.Low, 0, false)) || patient.Diagnosis.Any((DiagnosisRef pa) => pa.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.202") && (pa.StartsBeforeEnd(enc, TemporalUnit.Minute, TemporalBound.Low, 0, false) || pa.ConcurrentWithEnd(enc))) || enc.Diagnosis.Any((EncounterDiagnosisRef pap) => pap.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.202"))
			select enc).ToList();
		// When nothing qualifies, the stored list stays as it was and no denominator is set.
		if (list.Count > 0)
		{
			// Replacing the entry makes every later stage work only on denominator encounters.
			result.Encounters["Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter"] = list;
			result.SetDenominator((uint)list.Count);
		}
	}
	public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		// Excludes an encounter when its discharge code is in any of five value sets (a null
		// DischargeCode skips that test). It also excludes one where a comfort-measures
		// intervention, ordered or performed, starts during the interval that
		// patient.HospitalizationWithObservation returns for the encounter.
		List<EncounterRef> list = (from enc in result.Encounters["Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter"]
			where (enc.DischargeCode != null && (enc.DischargeCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.309") || enc.DischargeCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.87") || enc.DischargeCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.207") || enc.DischargeCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.209") || enc.DischargeCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.308"))) || patient.InterventionOrders.Any((ResultActivityRef io) => io.ActivityCode.ValueSets.Contains("1.3.6.1.4.1.33895.1.3.0.45") && io.StartsDuring(patient.HospitalizationWithObservation(enc))) || patient.InterventionPerformed.Any((ResultActivityRef ip) => ip.ActivityCode.ValueSets.Contains("1.3.6.1.4.1.33895.1.3.0.45") && ip.StartsDuring(patient.HospitalizationWithObservation(enc)))
			select enc).ToList();
		if (list.Count > 0)
		{
			result.SetDenominatorExclusion((uint)list.Count);
			// Removing from the stored list keeps excluded encounters out of Numerator and
			// DenominatorException.
			foreach (EncounterRef item in list)
			{
				result.Encounters["Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter"].Remove(item);
			}
		}
	}
	public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		// Only non-negated anticoagulant discharge medications starting during the encounter
		// count; negated ones are handled by DenominatorException.
		List<EncounterRef> list = (from enc in result.Encounters["Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter"]
			where patient.MedicationsDischarge.Any((MedicationRef md) => md.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.200") && !md.Negation && md.StartsDuring(enc))
			select enc).ToList();
		if (list.Count > 0)
		{
			result.SetNumerator((uint)list.Count);
			// Dropping numerator encounters means DenominatorException sees only encounters that
			// missed the numerator.
			foreach (EncounterRef item in list)
			{
				result.Encounters["Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter"].Remove(item);
			}
		}
	}
	public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		// Matches a negated anticoagulant discharge medication starting during the encounter, with
		// a negation reason code in the medical-reason or patient-refusal value set. A missing
		// NegationReason or ReasonCode fails through the null checks.
		List<EncounterRef> list = (from enc in result.Encounters["Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter"]
			where patient.MedicationsDischarge.Any((MedicationRef md) => md.Negation && md.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.200") && md.NegationReason?.ReasonCode != null && (md.NegationReason.ReasonCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.473") || md.NegationReason.ReasonCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.93")) && md.StartsDuring(enc))
			select enc).ToList();
		// Unlike the other stages, this one removes nothing from the stored list.
		if (list.Count > 0)
		{
			result.SetDenominatorException((uint)list.Count);
		}
	}
}
