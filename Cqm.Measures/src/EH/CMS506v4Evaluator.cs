/*
 * Defines measure CMS506v4 as a proportion measure over episodes, with one population evaluator
 * working on a patient's inpatient encounters. PatientPopulation stores the qualifying encounters
 * in result.Encounters under a fixed key. DenominatorExclusion and Numerator then read that same
 * list and remove entries from it in place, so each stage sees only what earlier stages left. Both
 * later methods index the key directly, so they need PatientPopulation to have stored a list
 * first.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
namespace Cqm.Measures.EH;
public class CMS506v4Evaluator : MeasureEvaluator
{
	public CMS506v4Evaluator()
	{
		MeasureId = "CMS506v4";
		Scoring = MeasureScoring.Proportion;
		Subject = MeasureSubject.Episode;
		AddLogic(new CMS506v4Population1Evaluator());
	}
}
public class CMS506v4Population1Evaluator : LogicEvaluator
{
	private const string Diagnosis_AllPrimarySecondaryCancer = "2.16.840.1.113762.1.4.1111.161";
	private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
	private const string InterventionOrder_PalliativeHospiceCare = "2.16.840.1.113883.3.600.1.1579";
	private const string InterventionPerformed_PalliativeHospiceCare = "2.16.840.1.113883.3.600.1.1579";
	private const string MedicationDischarge_ScheduleIIIIIOpioidMedications = "2.16.840.1.113762.1.4.1111.165";
	private const string MedicationDischarge_ScheduleIVBenzodiazepines = "2.16.840.1.113762.1.4.1125.1";
	private const string PatientExpired = "2.16.840.1.113883.3.117.1.7.1.309";
	private const string DischargeToAcuteCareFacility = "2.16.840.1.113883.3.117.1.7.1.87";
	private const string HospiceCareReferralAdmission = "2.16.840.1.113762.1.4.1116.365";
	private const string OccurrenceAofInpatientEncounter = "Inpatient Encounter with Age Greater than or Equal to 18";
	public CMS506v4Population1Evaluator()
	{
		Name = "Population1";
	}
	public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		// Keeps performed encounters that meet all of these: an activity code in the inpatient
		// value set, a pass on LengthOfStay with 120 and an inclusive low bound, an end during the
		// measurement period, a pass on the 18-year birth test, and at least one discharge
		// medication from the opioid or benzodiazepine value set that starts during the encounter.
		List<EncounterRef> list = (from enc in patient.EncountersPerformed
			where enc.LengthOfStay(120, TemporalBound.Low, inclusive: true) && enc.EndsDuring(period) && enc.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.666.5.307")
			select enc into enc
			where patient.Birth.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.Low, 18, true)
			select enc into enc
			where patient.MedicationsDischarge.Any((MedicationRef md) => md.StartsDuring(enc) && (md.ActivityCode.ValueSets.Contains("2.16.840.1.113762.1.4.1125.1") || md.ActivityCode.ValueSets.Contains("2.16.840.1.113762.1.4.1111.165")))
			select enc).ToList();
		// When no encounter matches, nothing is stored under the key and no population is set.
		if (list.Count > 0)
		{
			result.Encounters.Add("Inpatient Encounter with Age Greater than or Equal to 18", list);
			result.SetPatientPopulation((uint)list.Count);
		}
	}
	public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		List<EncounterRef> encounters = result.Encounters["Inpatient Encounter with Age Greater than or Equal to 18"];
		// An encounter is excluded when any one test holds. These are a cancer diagnosis that
		// overlaps it or is listed on the encounter, a palliative or hospice intervention ordered
		// during it or performed overlapping it, or a discharge code in any of three value sets; a
		// null DischargeCode skips only that last test.
		List<EncounterRef> list = (from enc in encounters
			where patient.Diagnosis.Any((DiagnosisRef d) => d.ActivityCode.ValueSets.Contains("2.16.840.1.113762.1.4.1111.161") && d.Overlaps(enc)) || enc.Diagnosis.Any((EncounterDiagnosisRef d) => d.ActivityCode.ValueSets.Contains("2.16.840.1.113762.1.4.1111.161")) || patient.InterventionOrders.Any((ResultActivityRef io) => io.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.600.1.1579") && io.StartsDuring(enc)) || patient.InterventionPerformed.Any((ResultActivityRef ip) => ip.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.600.1.1579") && ip.Overlaps(enc))
				|| (enc.DischargeCode != null && (enc.DischargeCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.87") || enc.DischargeCode.ValueSets.Contains("2.16.840.1.113762.1.4.1116.365") || enc.DischargeCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.309")))
			select enc).ToList();
		if (list.Count > 0)
		{
			result.SetDenominatorExclusion((uint)list.Count);
			// Removing from the stored list itself keeps excluded encounters out of the Numerator
			// count.
			foreach (EncounterRef item in list)
			{
				encounters.Remove(item);
			}
		}
	}
	public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		List<EncounterRef> encounters = result.Encounters["Inpatient Encounter with Age Greater than or Equal to 18"];
		// Counts an encounter with two or more opioid discharge medications starting during it, or
		// with at least one opioid and one benzodiazepine. For example, two opioids count and one
		// opioid plus one benzodiazepine count, but one opioid alone or two benzodiazepines alone
		// do not.
		List<EncounterRef> list = encounters.Where((EncounterRef enc) => patient.MedicationsDischarge.Count((MedicationRef md) => md.StartsDuring(enc) && md.ActivityCode.ValueSets.Contains("2.16.840.1.113762.1.4.1111.165")) >= 2 || (patient.MedicationsDischarge.Any((MedicationRef md) => md.StartsDuring(enc) && md.ActivityCode.ValueSets.Contains("2.16.840.1.113762.1.4.1111.165")) && patient.MedicationsDischarge.Any((MedicationRef md) => md.StartsDuring(enc) && md.ActivityCode.ValueSets.Contains("2.16.840.1.113762.1.4.1125.1")))).ToList();
		if (list.Count > 0)
		{
			// Matched encounters leave the shared list after counting, so only encounters outside
			// the numerator remain under the key.
			foreach (EncounterRef item in list)
			{
				encounters.Remove(item);
			}
			result.SetNumerator((uint)list.Count);
		}
	}
}
