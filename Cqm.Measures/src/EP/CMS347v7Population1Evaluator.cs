/*
 * Decides, for one patient record and one measurement period, whether the patient falls into each
 * population of a statin-therapy measure, and sets the matching flag on the shared LogicResult to
 * 1. Each override scans the patient's record collections with LINQ Any, testing codes against the
 * value-set identifiers held in the constants and testing timing against the period. The initial
 * population needs a qualifying encounter plus a qualifying diagnosis or procedure; exclusion,
 * numerator and exception each test their own evidence. None of the methods clears or lowers a
 * flag, so a patient who meets no criteria leaves the result untouched.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using System.Linq;

namespace Cqm.Measures.EP;

/// <summary>
/// The population name is set in the constructor; all criteria live in the four overrides, which
/// share no fields beyond the constants.
/// </summary>
public class CMS347v7Population1Evaluator : LogicEvaluator
{
	// Value set constants
	private const string AdverseEvent_StatinAllergen = "2.16.840.1.113762.1.4.1110.42";
	/// <summary>
	/// Holds the same identifier as AdverseEvent_StatinAllergen, so adverse-event records and
	/// allergy records are matched against one value set.
	/// </summary>
	private const string AllergyIntolerance_StatinAllergen = "2.16.840.1.113762.1.4.1110.42";
	private const string Diagnosis_AtherosclerosisPeripheralArterialDisease = "2.16.840.1.113762.1.4.1047.21";
	private const string Diagnosis_Breastfeeding = "2.16.840.1.113762.1.4.1047.73";
	private const string Diagnosis_CerebrovascularDiseaseStrokeTIA = "2.16.840.1.113762.1.4.1047.44";
	private const string Diagnosis_Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";
	private const string Diagnosis_EndStageRenalDisease = "2.16.840.1.113883.3.526.3.353";
	private const string Diagnosis_HepatitisA = "2.16.840.1.113883.3.464.1003.110.12.1024";
	private const string Diagnosis_HepatitisB = "2.16.840.1.113883.3.67.1.101.1.269";
	private const string Diagnosis_Hypercholesterolemia = "2.16.840.1.113762.1.4.1047.100";
	private const string Diagnosis_IschemicHeartDiseaseCoronaryOcclusionRuptureThrombosis = "2.16.840.1.113762.1.4.1047.46";
	private const string Diagnosis_LiverDisease = "2.16.840.1.113762.1.4.1047.42";
	private const string Diagnosis_MyocardialInfarction = "2.16.840.1.113883.3.526.3.403";
	private const string Diagnosis_PregnancyorOtherRelatedDiagnoses = "2.16.840.1.113883.3.600.1.1623";
	private const string Diagnosis_Rhabdomyolysis = "2.16.840.1.113762.1.4.1047.102";
	private const string Diagnosis_StableandUnstableAngina = "2.16.840.1.113762.1.4.1047.47";
	private const string Diagnosis_StatinAssociatedMuscleSymptoms = "2.16.840.1.113762.1.4.1108.85";
	private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
	private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
	private const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
	private const string EncounterPerformed_OutpatientEncountersforPreventiveCare = "2.16.840.1.113883.3.526.3.1576";
	private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
	private const string EncounterPerformed_PreventiveCareServicesOther = "2.16.840.1.113883.3.464.1003.101.12.1030";
	private const string EncounterPerformed_PreventiveCareServicesIndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
	private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
	/// <summary>
	/// Unlike every other constant, this is compared with ActivityCode.Code directly rather than
	/// looked up in ActivityCode.ValueSets.
	/// </summary>
	private const string EncounterPerformed_EncounterForPalliativeCare = "Z51.5";
	private const string InterventionOrder_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";
	private const string InterventionOrder_PalliativeOrHospiceCare = "2.16.840.1.113883.3.600.1.1579";
	private const string LaboratoryTestPerformed_LDLCholesterol = "2.16.840.1.113883.3.526.3.1573";
	private const string MedicationActive_HighIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1572";
	private const string MedicationActive_LowIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1574";
	private const string MedicationActive_ModerateIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1575";
	/// <summary>
	/// The three order constants repeat the identifiers of the three active-medication constants
	/// pairwise, so ordered and active statins are matched by the same value sets.
	/// </summary>
	private const string MedicationOrder_HighIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1572";
	private const string MedicationOrder_LowIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1574";
	private const string MedicationOrder_ModerateIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1575";
	private const string ProcedurePerformed_CABGSurgeries = "2.16.840.1.113883.3.666.5.694";
	private const string ProcedurePerformed_CABGPCIProcedure = "2.16.840.1.113762.1.4.1138.566";
	private const string ProcedurePerformed_CarotidIntervention = "2.16.840.1.113883.3.117.1.7.1.204";
	private const string ProcedurePerformed_PCI = "2.16.840.1.113762.1.4.1045.67";
	/// <summary>
	/// Matched against a negated order's NegationReason.ReasonCode, not its ActivityCode.
	/// </summary>
	private const string MedicalReason = "2.16.840.1.113883.3.526.3.1007";

	public CMS347v7Population1Evaluator()
	{
		Name = "Population1";
	}

	/// <summary>
	/// Sets the initial population only when both an encounter and clinical evidence exist; either
	/// one alone is not enough.
	/// </summary>
	public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		// Initial Population
		var hasQualifyingEncounter = patient.EncountersPerformed.Any(enc =>
			(enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) ||
			 enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
			 enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||
			 enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientEncountersforPreventiveCare) ||
			 enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) ||
			 enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesOther) ||
			 enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesIndividualCounseling) ||
			 enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)) &&
			enc.During(period));

		// Diagnoses are checked with StartsBeforeEnd rather than During, so they are not held to
		// the same in-period rule as the encounter.
		var hasQualifyingDiagnosis = patient.Diagnosis.Any(d =>
			d.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low) &&
			(d.ActivityCode.ValueSets.Contains(Diagnosis_MyocardialInfarction) ||
			 d.ActivityCode.ValueSets.Contains(Diagnosis_CerebrovascularDiseaseStrokeTIA) ||
			 d.ActivityCode.ValueSets.Contains(Diagnosis_AtherosclerosisPeripheralArterialDisease) ||
			 d.ActivityCode.ValueSets.Contains(Diagnosis_IschemicHeartDiseaseCoronaryOcclusionRuptureThrombosis) ||
			 d.ActivityCode.ValueSets.Contains(Diagnosis_StableandUnstableAngina)));

		// Procedures follow the same timing test as diagnoses, and either one can satisfy the
		// clinical half of the condition.
		var hasQualifyingProcedure = patient.ProceduresPerformed.Any(d =>
			d.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low) &&
			(d.ActivityCode.ValueSets.Contains(ProcedurePerformed_PCI) ||
			 d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGSurgeries) ||
			 d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGPCIProcedure) ||
			 d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CarotidIntervention)));

		// Example: an office visit during the period plus a PCI procedure sets 1; the same PCI
		// with no qualifying encounter sets nothing.
		if (hasQualifyingEncounter && (hasQualifyingDiagnosis || hasQualifyingProcedure))
		{
			result.SetPatientPopulation(1);
		}
	}

	/// <summary>
	/// Excludes the patient when a rhabdomyolysis or breastfeeding diagnosis overlaps any part of
	/// the period.
	/// </summary>
	public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		// Denominator Exclusions
		var hasExclusionDiagnosis = patient.Diagnosis.Any(d =>
			d.Overlaps(period) &&
			(d.ActivityCode.ValueSets.Contains(Diagnosis_Rhabdomyolysis) ||
			 d.ActivityCode.ValueSets.Contains(Diagnosis_Breastfeeding)));

		if (hasExclusionDiagnosis)
		{
			result.SetDenominatorExclusion(1);
		}
	}

	/// <summary>
	/// Counts the patient when a statin was either newly ordered in the period or was already
	/// active during it.
	/// </summary>
	public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		// Numerator
		var hasQualifyingMedication = patient.MedicationsOrdered.Any(med =>
			!med.Negation &&
			med.StartsDuring(period) &&
			(med.ActivityCode.ValueSets.Contains(MedicationOrder_LowIntensityStatinTherapy) ||
			 med.ActivityCode.ValueSets.Contains(MedicationOrder_ModerateIntensityStatinTherapy) ||
			 med.ActivityCode.ValueSets.Contains(MedicationOrder_HighIntensityStatinTherapy)));

		// Overlaps lets a prescription begun before the period and still running into it satisfy
		// the numerator.
		var hasActiveMedication = patient.MedicationsActive.Any(med =>
			med.Overlaps(period) &&
			(med.ActivityCode.ValueSets.Contains(MedicationActive_LowIntensityStatinTherapy) ||
			 med.ActivityCode.ValueSets.Contains(MedicationActive_ModerateIntensityStatinTherapy) ||
			 med.ActivityCode.ValueSets.Contains(MedicationActive_HighIntensityStatinTherapy)));

		if (hasQualifyingMedication || hasActiveMedication)
		{
			result.SetNumerator(1);
		}
	}

	/// <summary>
	/// Sets the exception flag when any one of eight independent conditions holds; they are all
	/// combined with OR, so order only affects evaluation cost.
	/// </summary>
	public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
	{
		// Denominator Exceptions
		var HasInterventionExceptions = patient.InterventionOrders.Any(io =>
			(io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare) ||
			 io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory)) &&
			(io.StartsConcurrent(period) || io.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, true))) ||
			patient.InterventionPerformed.Any(io =>
				(io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare) ||
				 io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory)) &&
				(io.StartsConcurrent(period) || io.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, true))) ||
			patient.EncountersPerformed.Any(io =>
				io.ActivityCode.Code == EncounterPerformed_EncounterForPalliativeCare &&
				(io.StartsConcurrent(period) || io.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, true)));

		// Kidney and muscle-symptom diagnoses form one group and liver diagnoses another; both
		// groups use Overlaps and feed the same OR.
		var hasExceptionDiagnosis1 = patient.Diagnosis.Any(d =>
			d.Overlaps(period) &&
			(d.ActivityCode.ValueSets.Contains(Diagnosis_EndStageRenalDisease) ||
			 d.ActivityCode.ValueSets.Contains(Diagnosis_StatinAssociatedMuscleSymptoms)));

		var hasExceptionDiagnosis2 = patient.Diagnosis.Any(d =>
			d.Overlaps(period) &&
			(d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisA) ||
			 d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisB) ||
			 d.ActivityCode.ValueSets.Contains(Diagnosis_LiverDisease)));

		// Adverse events must fall within the period (During), while allergies below only need to
		// overlap it.
		var hasAdverseEvent = patient.AdverseEvent.Any(med =>
			med.During(period) && med.ActivityCode.ValueSets.Contains(AdverseEvent_StatinAllergen));

		var hasAllergy = patient.AllergyIntolerance.Any(med =>
			med.Overlaps(period) && med.ActivityCode.ValueSets.Contains(AllergyIntolerance_StatinAllergen));

		// NegationReason is checked for null before ReasonCode is read, so a negated order without
		// a reason is skipped instead of throwing.
		var hasMedExceptionReason = patient.MedicationsOrdered.Any(med =>
			med.Negation &&
			med.NegationReason != null &&
			med.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason) &&
			med.StartsDuring(period) &&
			(med.ActivityCode.ValueSets.Contains(MedicationOrder_LowIntensityStatinTherapy) ||
			 med.ActivityCode.ValueSets.Contains(MedicationOrder_ModerateIntensityStatinTherapy) ||
			 med.ActivityCode.ValueSets.Contains(MedicationOrder_HighIntensityStatinTherapy)));

		// The hospice and palliative helpers on PatientRoot are combined with the local checks;
		// any single true value triggers the exception.
		if (patient.HasHospice(period) || patient.PalliativeCareInPeriod(period) || HasInterventionExceptions ||
			hasExceptionDiagnosis1 || hasExceptionDiagnosis2 || hasAdverseEvent || hasAllergy || hasMedExceptionReason)
		{
			result.SetDenominatorException(1);
		}
	}
}
