/*
 * Evaluates one measure population and its three age strata for a patient, recording outcomes only
 * through the LogicResult setters. PatientPopulation admits a patient who passes an age test, has
 * a substance-use diagnosis starting inside a qualifying encounter of the measurement period, and
 * shows no treatment events relative to that diagnosis. DenominatorExclusion flags hospice
 * patients. Numerator independently rebuilds the same encounter list and earliest diagnosis,
 * derives a 14-day window from them, and marks the patient when any of five visit, medication or
 * administration patterns is found. The methods share no state, so each recomputes what it needs.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP;

/// <summary>
/// Event records are matched by checking whether the value-set identifiers below appear in their
/// ActivityCode.ValueSets collection.
/// </summary>
public class CMS137v12Population2Evaluator : LogicEvaluator
{
	protected const string Diagnosis_SUD = "2.16.840.1.113883.3.464.1003.106.12.1001";
	protected const string EncounterPerformed_DetoxificationVisit = "2.16.840.1.113883.3.464.1003.101.12.1059";
	protected const string EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge = "2.16.840.1.113883.3.464.1003.101.12.1006";
	protected const string EncounterPerformed_DischargeServicesHospitalInpatient = "2.16.840.1.113883.3.464.1003.101.12.1007";
	protected const string EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit = "2.16.840.1.113883.3.464.1003.101.12.1010";
	protected const string EncounterPerformed_HospitalInpatientVisitInitial = "2.16.840.1.113883.3.464.1003.101.12.1004";
	protected const string EncounterPerformed_HospitalObservationCareInitial = "2.16.840.1.113883.3.464.1003.101.12.1002";
	protected const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
	/// <summary>
	/// These two encounter sets are private, unlike the others, so derived evaluators cannot
	/// reference them by name.
	/// </summary>
	private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
	private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
	protected const string InterventionPerformed_SUDTreatment = "2.16.840.1.113883.3.464.1003.106.12.1005";
	protected const string InterventionPerformed_PsychVisitPsychotherapy = "2.16.840.1.113883.3.526.3.1496";
	protected const string MedicationOrder_SUDLongActingMedication = "2.16.840.1.113883.3.464.1003.1149";
	protected const string MedicationOrder_SUDShortActingMedication = "2.16.840.1.113883.3.464.1003.1150";
	protected const string ProcedurePerformed_SUDLongActingMedicationAdministration = "2.16.840.1.113883.3.464.1003.1156";
	protected const string ProcedurePerformed_SUDShortActingMedicationAdministration = "2.16.840.1.113883.3.464.1003.1157";
	/// <summary>
	/// These public names are registered in the constructor and passed back to SetStratum, so both
	/// uses must stay identical.
	/// </summary>
	public const string Stratum1 = "Stratum 1";
	public const string Stratum2 = "Stratum 2";
	public const string Stratum3 = "Stratum 3";

	public CMS137v12Population2Evaluator()
	{
		// Measure defined populations
		Name = "Population2";
		// Registration happens once per evaluator instance, before any patient is evaluated.
		AddStratum(Stratum1);
		AddStratum(Stratum2);
		AddStratum(Stratum3);
	}

	/// <summary>
	/// Membership requires all three conditions in inPopulation; stratum assignment only ever
	/// happens for members, and a non-member leaves result untouched.
	/// </summary>
	public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		var age = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 13, true);

		// ToList materializes the filter once, because the diagnosis query below calls Any on it
		// for every diagnosis.
		var validEncounter = patient.EncountersPerformed.Where(enc => enc.During(period)
																		&& ( enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
																			|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit)
																			|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DetoxificationVisit)
																			|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalInpatientVisitInitial)
																			|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial)
																			|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge)
																			|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient)
																			|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
																			|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))).ToList();


		// Among diagnoses in the substance-use set, keeps those that start during some qualifying
		// encounter and pass the 47-day check against the period, then takes the earliest by
		// EffectiveTime.Low; null when none qualify.
		var firstDiagnosis = (from d in patient.Diagnosis
							  where d.ActivityCode.ValueSets.Contains(Diagnosis_SUD)
								  && validEncounter.Any(ve => d.StartsDuring(ve) && d.StartsBeforeEnd(period, TemporalUnit.Day, TemporalBound.Low, 47))
							  select d)
								  .OrderBy(x => x.EffectiveTime.Low).FirstOrDefault();

		// Stays false when there is no diagnosis, but inPopulation also needs a diagnosis, so the
		// default never admits anyone.
		var psychotherapyMedicationTreatment = false;

		if (firstDiagnosis != null)
		{
			// Four alternatives joined by short-circuit OR: interventions, medication
			// administrations, encounters and medication orders, each tested against the earliest
			// diagnosis with a 60-day check. Evaluation stops at the first alternative that finds
			// a match.
			psychotherapyMedicationTreatment = patient.InterventionPerformed.Any(d => (d.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy) || d.ActivityCode.ValueSets.Contains(InterventionPerformed_SUDTreatment))
																														&& d.StartsBeforeStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60))
													|| patient.ProceduresPerformed.Any(d => (d.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDLongActingMedicationAdministration) || d.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDShortActingMedicationAdministration))
																														&& d.StartsBeforeStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60))
													|| patient.EncountersPerformed.Any(enc => enc.StartsBeforeStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60)
																								&& (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
																									|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalInpatientVisitInitial)
																									|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial)
																									|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge)
																									|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient) 
																									|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
																									|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)) 
																								&& enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_SUD)))
													|| patient.MedicationsOrdered.Any(d => (d.ActivityCode.ValueSets.Contains(MedicationOrder_SUDLongActingMedication) || d.ActivityCode.ValueSets.Contains(MedicationOrder_SUDShortActingMedication))
																								&& d.StartsBeforeStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60));
		}



		var inPopulation = age && firstDiagnosis != null && !psychotherapyMedicationTreatment;
		if (inPopulation)
		{
			result.SetPatientPopulation(1);
		}

		// The first operand repeats the population age test exactly; the second adds an upper test
		// at 17 with a false final flag.
		var stratum1Age = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 13, true)
						&& TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 17, false);
		// Non-short-circuit & evaluates both booleans but yields the same value as &&.
		if (inPopulation & stratum1Age)
		{
			result.SetStratum(Stratum1);
		}

		// More than one stratum can be set if the age tests overlap, because the three checks are
		// independent ifs.
		var stratum2Age = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 18, true)
						&& TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 64, false);
		if (inPopulation & stratum2Age)
		{
			result.SetStratum(Stratum2);
		}

		var stratum3Age = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 65, true);
		if (inPopulation & stratum3Age)
		{
			result.SetStratum(Stratum3);
		}
	}

	/// <summary>
	/// A patient can be excluded here whether or not PatientPopulation admitted them; combining the
	/// two is left to the caller of these methods.
	/// </summary>
	public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		if (patient.HasHospice(period))
		{
			result.SetDenominatorExclusion(1);
		}
	}

	public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		// Same filter as in PatientPopulation; any change to the encounter sets must be made in
		// both places to keep the methods consistent.
		var validEncounter = patient.EncountersPerformed.Where(enc => enc.During(period)
																		&& (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
																			|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit)
																			|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DetoxificationVisit)
																			|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalInpatientVisitInitial)
																			|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial)
																			|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge)
																			|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient)
																			|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
																			|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))).ToList();

		// First, unlike FirstOrDefault above, throws InvalidOperationException when no diagnosis
		// passes this test, so this method needs a patient with at least one such diagnosis.
		var firstDiagnosis = (from d in patient.Diagnosis
							  where d.ActivityCode.ValueSets.Contains(Diagnosis_SUD) 
								  && validEncounter.Any(ve => d.StartsDuring(ve) && d.StartsBeforeEnd(period, TemporalUnit.Day, TemporalBound.Low, 47))
							  select d)
								  .OrderBy(x => x.EffectiveTime.Low).First();

		// Earliest qualifying encounter in which a substance-use diagnosis starts and passes the
		// same 47-day check; it anchors the window instead of the diagnosis itself.
		var firstSudEncounter = validEncounter.OrderBy(x => x.EffectiveTime.Low)
								.FirstOrDefault(enc => patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_SUD)
																				 && d.StartsDuring(enc)
																				 && d.StartsBeforeEnd(period, TemporalUnit.Day, TemporalBound.Low, 47)));

		// Builds a synthetic event spanning 14 days from the anchor start: an encounter starting
		// on day 0 gives Low day 0 and High day 14, and later events are compared with this span.
		var psychosocialVisitInterval = new EventRef
		{
			EffectiveTime = new DateRangeRef
			{
				Low = firstSudEncounter == null ? firstDiagnosis.EffectiveTime.Low : firstSudEncounter.EffectiveTime.Low,
				High = firstSudEncounter == null ? firstDiagnosis.EffectiveTime.Low.AddDays(14) : firstSudEncounter.EffectiveTime.Low.AddDays(14)
			}
		};

		// Substance-use treatment or psychotherapy interventions placed relative to the window by
		// paired start-after-start and start-before-end checks with 34 days.
		var dtiList1 = patient.InterventionPerformed.Where(enc =>
					   ( (enc.ActivityCode.ValueSets.Contains(InterventionPerformed_SUDTreatment)
					   || enc.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy))
						&& enc.StartsAfterStart(psychosocialVisitInterval, TemporalUnit.Day, TemporalBound.High, 34)
					   && enc.StartsBeforeEnd(psychosocialVisitInterval, TemporalUnit.Day, TemporalBound.High, 34))).ToList();

		// Online or telephone encounters count only when one of their own diagnoses is in the
		// substance-use set.
		var dtiList2 = patient.EncountersPerformed.Where(enc =>
					  ( (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
					  || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))
					  && enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_SUD))
					  ) && enc.StartsAfterStart(psychosocialVisitInterval, TemporalUnit.Day, TemporalBound.High, 34)
					  && enc.StartsBeforeEnd(psychosocialVisitInterval, TemporalUnit.Day, TemporalBound.High, 34)).ToList();

		// The sum counts records from two separate collections, so two interventions, two
		// encounters, or one of each all satisfy it.
		var hasTwoInitialVisits = dtiList1.Count + dtiList2.Count >= 2;

		// Follow-ups are judged against any initial item in either list; if both initial lists are
		// empty, these lists are empty too.
		var dtiCList1 = patient.InterventionPerformed.Where(enc =>
					   ( (enc.ActivityCode.ValueSets.Contains(InterventionPerformed_SUDTreatment)
					   || enc.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy))
					   && (dtiList1.Any(d => enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34))
					   || dtiList2.Any(d => enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34))))).ToList();

		// Unlike dtiList2, these follow-up encounters need no substance-use diagnosis.
		var dtiCList2 = patient.EncountersPerformed.Where(enc =>
					  ( (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
					  || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)) 
					  && (dtiList1.Any(d => enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34))
					  || dtiList2.Any(d => enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34))))).ToList();

		var hasTwoFollowUpVisits = dtiCList1.Count + dtiCList2.Count >= 2;

		// Deferred query with no ToList, so each Any below reruns the filter; HasValue is checked
		// first so During only sees orders with an author date.
		var medicationOrderList = patient.MedicationsOrdered.Where(mo => (mo.ActivityCode.ValueSets.Contains(MedicationOrder_SUDLongActingMedication)
						|| mo.ActivityCode.ValueSets.Contains(MedicationOrder_SUDShortActingMedication))
						&& mo.AuthorDate.HasValue
						&& mo.AuthorDate.During(period.EffectiveTime));

		// Administrations count when they start during the measurement period, not relative to the
		// window.
		var procedureList = patient.ProceduresPerformed.Where(enc => ( enc.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDLongActingMedicationAdministration)
														|| enc.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDShortActingMedicationAdministration))
																	  && enc.StartsDuring(period)).ToList();

		// True when any qualifying order or administration starts after any follow-up item under
		// the 34-day check.
		var hasMedicationAfterVisits = medicationOrderList.Any(ct => dtiCList1.Any(d => ct.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34))
			|| dtiCList2.Any(d => ct.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34)))
			|| procedureList.Any(ct => dtiCList1.Any(d => ct.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34))
			|| dtiCList2.Any(d => ct.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34)));

		// Orders whose author date falls inside the 14-day window; also deferred.
		var timoList = patient.MedicationsOrdered.Where(enc => (enc.ActivityCode.ValueSets.Contains(MedicationOrder_SUDLongActingMedication)
						|| enc.ActivityCode.ValueSets.Contains(MedicationOrder_SUDShortActingMedication))
						&& enc.AuthorDate.HasValue
						&& enc.AuthorDate.During(psychosocialVisitInterval.EffectiveTime));

		// Reassigns the follow-up lists; this must come after hasMedicationAfterVisits, which
		// already consumed the earlier contents and would otherwise see these instead.
		dtiCList1 = patient.InterventionPerformed.Where(enc =>
					   ( enc.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy)
					   || enc.ActivityCode.ValueSets.Contains(InterventionPerformed_SUDTreatment))
					   && timoList.Any(d => enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34))).ToList();

		dtiCList2 = patient.EncountersPerformed.Where(enc =>
				(enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
				|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))
				&& timoList.Any(d => enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34))).ToList();

		// Two or more visits after an in-window medication order, counted across both collections
		// as above.
		var hasTwoVisitsAfterMedication = dtiCList1.Count + dtiCList2.Count >= 2;

		// Administrations placed relative to the earliest diagnosis with a 14-day check rather
		// than relative to the window.
		var procList = patient.ProceduresPerformed.Where(enc => ( enc.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDLongActingMedicationAdministration)
			   || enc.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDShortActingMedicationAdministration)) 
			   && enc.StartsAfterStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 14)).ToList();

		// Four alternatives: an intervention or telehealth visit after an administration, a period
		// order after an in-window order, or a period administration after a diagnosis-relative
		// administration.
		var hasEngagementAfterAdministration = patient.InterventionPerformed.Any(enc => (enc.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy)
							   || enc.ActivityCode.ValueSets.Contains(InterventionPerformed_SUDTreatment)) 
							   && procList.Any(d => enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34)))
				   || patient.EncountersPerformed.Any(enc =>
				   ( enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
				   || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))
				   && procList.Any(d => enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34)))
				   || medicationOrderList.Any(ct => timoList.Any(d => ct.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34)))
				   || procedureList.Any(ct => procList.Any(d => ct.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34)));

		// Non-short-circuit | evaluates every flag, though all were already computed above; any
		// single true flag sets the numerator to 1.
		if (hasTwoInitialVisits | hasTwoFollowUpVisits | hasMedicationAfterVisits | hasTwoVisitsAfterMedication | hasEngagementAfterAdministration)
		{
			result.SetNumerator(1);
		}
	}
}
