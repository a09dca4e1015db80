/*
 * Evaluates one patient against a single statin-therapy population for one measurement period and
 * records the outcome on a LogicResult. PatientPopulation, DenominatorExclusion, Numerator and
 * DenominatorException each scan the patient's record lists on their own, matching codes against
 * the value set identifiers below and applying a timing test relative to the period. Each method
 * sets its flag to 1 only when its criteria hold and never clears it. Apart from the constants and
 * the result object they write to, the methods share no state, so none of them depends on another
 * having run first.
 */
using System;
using System.Globalization;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS347v7Population3Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value set identifiers are matched against ActivityCode.ValueSets. The statin allergen
        /// pair holds identical values, and so do each MedicationActive and MedicationOrder pair,
        /// so each pair matches the same codes in different record lists.
        /// </summary>
        private const string AdverseEvent_StatinAllergen = "2.16.840.1.113762.1.4.1110.42";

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
        /// Unlike the other constants, this is a single code. It is compared with ActivityCode.Code
        /// by plain string equality, so it is case-sensitive and ignores value set membership.
        /// </summary>
        private const string EncounterPerformed_EncounterForPalliativeCare = "Z51.5";

        private const string InterventionOrder_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";

        private const string InterventionOrder_PalliativeOrHospiceCare = "2.16.840.1.113883.3.600.1.1579";

        private const string LaboratoryTestPerformed_LDLCholesterol = "2.16.840.1.113883.3.526.3.1573";

        private const string MedicationActive_HighIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1572";

        private const string MedicationActive_LowIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1574";

        private const string MedicationActive_ModerateIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1575";

        private const string MedicationOrder_HighIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1572";

        private const string MedicationOrder_LowIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1574";

        private const string MedicationOrder_ModerateIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1575";

        private const string ProcedurePerformed_CABGSurgeries = "2.16.840.1.113883.3.666.5.694";

        private const string ProcedurePerformed_CABGPCIProcedure = "2.16.840.1.113762.1.4.1138.566";

        private const string ProcedurePerformed_CarotidIntervention = "2.16.840.1.113883.3.117.1.7.1.204";

        private const string ProcedurePerformed_PCI = "2.16.840.1.113762.1.4.1045.67";

        private const string MedicalReason = "2.16.840.1.113883.3.526.3.1007";
	
        public CMS347v7Population3Evaluator()
        {
            // This label is the only state the constructor sets.
            Name = "Population3";            
        }		

		/// <summary>
		/// Builds several independent booleans from the patient's diagnoses, procedures, lab
		/// results and encounters, then combines them in one final test.
		/// </summary>
		public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// define "Non-Elderly Population":
			//   start of "Patient Characteristic Birthdate".birthDatetime >= 40 years or less on start of "Measurement Period"

			var birthOlder40 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 40, true);
			
			// Both calls compare birth with the period start, one with bound Low and 40 years and
			// one with bound High and 75 years. Only when both hold does the patient fall in the
			// age window.
			var startYounger75 =  patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 75, true);

			// A diabetes diagnosis, by contrast, must overlap the period. The ASCVD, LDL and
			// hypercholesterolemia checks below only require a start before the period ends, so
			// old history counts against inclusion.
			var isNonElderlyPopulation = birthOlder40 && startYounger75;

			// define "Has Diabetes":
			var hasDiabetes = patient.Diagnosis.Any(d => d.Overlaps(period) 
				&& d.ActivityCode.ValueSets.Contains(Diagnosis_Diabetes));

			// define "Has Evidence of ASCVD":
			var hasEvidenceOfASCVD = patient.Diagnosis.Any(d => d.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false) 
					&& (d.ActivityCode.ValueSets.Contains(Diagnosis_MyocardialInfarction) 
						|| d.ActivityCode.ValueSets.Contains(Diagnosis_CerebrovascularDiseaseStrokeTIA) 
						|| d.ActivityCode.ValueSets.Contains(Diagnosis_AtherosclerosisPeripheralArterialDisease)
						|| d.ActivityCode.ValueSets.Contains(Diagnosis_IschemicHeartDiseaseCoronaryOcclusionRuptureThrombosis)
						|| d.ActivityCode.ValueSets.Contains(Diagnosis_StableandUnstableAngina)
				));

			// define "Has Procedure for ASCVD":
			var hasProcedureForASCVD = patient.ProceduresPerformed.Any(d => d.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false) 
				&& (d.ActivityCode.ValueSets.Contains(ProcedurePerformed_PCI) 
				|| d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGSurgeries)
				|| d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGPCIProcedure)
				|| d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CarotidIntervention)
				));


			// define "Has Evidence of High LDL":
			var hasEvidenceOfHighLDL = patient.LaboratoryTestPerformed.Any(ltp => ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_LDLCholesterol)
				&& ltp.Result != null
				&& !string.IsNullOrEmpty(ltp.Result.Value) 
				&& !ltp.Result.IsTypeST
				&& Convert.ToDouble(ltp.Result.Value, CultureInfo.InvariantCulture) >= 190.0
				&& ltp.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false)
			);
			

			// define "Has History of Hypercholesterolemia":
			var hasHistoryOfHyperCholesterolemia = patient.Diagnosis.Any(d => d.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false) 
				&& d.ActivityCode.ValueSets.Contains(Diagnosis_Hypercholesterolemia));

			// define "Has Recent Wellness or Preventive Visit":
			var hasRecentWellnessOrPreventiveVisit = patient.EncountersPerformed.Any(enc => (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) 
				|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) 
				|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) 
				|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientEncountersforPreventiveCare) 
				|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp)
				|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesOther)
				|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesIndividualCounseling)
				|| enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)
				) && enc.During(period));

			if((
				isNonElderlyPopulation 
				&& hasDiabetes 
				&& (
					!hasEvidenceOfASCVD
					&& !hasProcedureForASCVD 
					&& !hasEvidenceOfHighLDL 
					&& !hasHistoryOfHyperCholesterolemia
				) 
				&& hasRecentWellnessOrPreventiveVisit)
			)
			{
				// When the test fails, nothing is written, so the result keeps whatever population
				// value it already had.
				result.SetPatientPopulation(1);
			}
		}

		// define "Denominator Exclusion":
		public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// A rhabdomyolysis or breastfeeding diagnosis only excludes the patient when it
			// overlaps the period; earlier episodes that ended before the period are ignored.
			if( patient.Diagnosis.Any(d => d.Overlaps(period) 
				&& (d.ActivityCode.ValueSets.Contains(Diagnosis_Rhabdomyolysis) 
					|| d.ActivityCode.ValueSets.Contains(Diagnosis_Breastfeeding)
				))
			)
			{
				// Only the exclusion flag is set here; the population and numerator flags are left
				// as they are.
				result.SetDenominatorExclusion(1);
			}
		}

		// define "Numerator":
		public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// define "Has Presence of Statin Therapy":
			var medicationsOrdered = patient.MedicationsOrdered.Any(med => med.Negation == false
				&& med.StartsDuring(period)
				&& (med.ActivityCode.ValueSets.Contains(MedicationOrder_LowIntensityStatinTherapy)
					|| med.ActivityCode.ValueSets.Contains(MedicationOrder_ModerateIntensityStatinTherapy)
					|| med.ActivityCode.ValueSets.Contains(MedicationOrder_HighIntensityStatinTherapy)));

			
			// Orders above count only if they are not negated and start during the period, while
			// active medications need only overlap it. A statin started before the period and
			// still active therefore qualifies even with no new order.
			var medicationsActive = patient.MedicationsActive.Any(med => med.Overlaps(period) 
				&& (med.ActivityCode.ValueSets.Contains(MedicationActive_LowIntensityStatinTherapy)
					|| med.ActivityCode.ValueSets.Contains(MedicationActive_ModerateIntensityStatinTherapy)
					|| med.ActivityCode.ValueSets.Contains(MedicationActive_HighIntensityStatinTherapy)));

			// Any one intensity level, whether low, moderate or high, from either source is
			// enough.
			bool hasPrescencesOfStatinTherapy = medicationsOrdered 
				||medicationsActive
				;

			if(hasPrescencesOfStatinTherapy
				)
			{
				// Reaching this line needs only one qualifying statin record; without one, the
				// numerator stays unset.
				result.SetNumerator(1);
			}
		}

		/// <summary>
		/// Flags an exception if any single condition below holds: palliative or hospice care,
		/// certain overlapping diagnoses, statin adverse events or allergies, or a statin order
		/// declined for a medical reason.
		/// </summary>
		public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
			// define "Receiving Palliative or Hospice Care":
			var hasPalliativeCareEncounter = patient.EncountersPerformed.Any(io => io.ActivityCode.Code == EncounterPerformed_EncounterForPalliativeCare
				&& (io.StartsConcurrent(period) // distinct
					|| io.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, true) // non-distinct
					));

			// Ordered and performed interventions use the same two value sets and the same start
			// test, so a matching record in either list is enough.
			var hasPalliativeCareOrHospiceInterventionOrdered = patient.InterventionOrders.Any(io => (io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare)
					|| io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory))
					&& (io.StartsConcurrent(period) // distinct
						|| io.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, true) // non-distinct
							));
			var hasPalliativeCareOrHospiceInterventionPerformed = patient.InterventionPerformed.Any(io => (io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare)
					|| io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory))
					&& (io.StartsConcurrent(period) // distinct
						|| io.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, true) // non-distinct
							));

			// define "Has End-Stage Renal Disease, Dialysis, or Kidney Transplant":
			var diagnosisOverlassPeriod = patient.Diagnosis.Any(d => d.Overlaps(period) 
				&& (d.ActivityCode.ValueSets.Contains(Diagnosis_EndStageRenalDisease) || d.ActivityCode.ValueSets.Contains(Diagnosis_StatinAssociatedMuscleSymptoms)
					));

			// Diagnoses here are tested with Overlaps, so a condition that ended before the period
			// starts does not trigger the exception.
			var hasHepaticDisease = patient.Diagnosis.Any(d => d.Overlaps(period) 
				&& (d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisA) || d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisB)  || d.ActivityCode.ValueSets.Contains(Diagnosis_LiverDisease)//hepatic diseases
					));

			// define "Has Adverse Event to Statin Therapy":
			var statinAdverseEvent = patient.AdverseEvent.Any(med => med.During(period)
				&& med.ActivityCode.ValueSets.Contains(AdverseEvent_StatinAllergen));
			// Adverse events must fall within the period (During), while allergies or intolerances
			// need only overlap it. A long-standing allergy recorded before the period still
			// counts.
			var statinAllergyIntolerance = patient.AllergyIntolerance.Any(med =>
				med.Overlaps(period)
				&& med.ActivityCode.ValueSets.Contains(AllergyIntolerance_StatinAllergen));

			// define "Has Adverse Reaction to Statin":
			var hasNegatedStatinTherapy = patient.MedicationsOrdered.Any(med => med.Negation == true
				&& med.NegationReason != null
				&& med.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason) // Medical or Patient Reason
				&& med.StartsDuring(period)
				&& (med.ActivityCode.ValueSets.Contains(MedicationOrder_LowIntensityStatinTherapy)
					|| med.ActivityCode.ValueSets.Contains(MedicationOrder_ModerateIntensityStatinTherapy)
					|| med.ActivityCode.ValueSets.Contains(MedicationOrder_HighIntensityStatinTherapy)));

			// HasHospice and PalliativeCareInPeriod are patient-level checks that sit alongside
			// the record scans above. The NegationReason null check in hasNegatedStatinTherapy
			// must precede the ReasonCode access, or a negated order without a reason would
			// dereference null.
			if(
				(hasPalliativeCareOrHospiceInterventionOrdered || hasPalliativeCareOrHospiceInterventionPerformed || hasPalliativeCareEncounter ||
					patient.HasHospice(period) || patient.PalliativeCareInPeriod(period))
				|| diagnosisOverlassPeriod
				|| hasHepaticDisease
				|| statinAdverseEvent
				|| statinAllergyIntolerance
				|| hasNegatedStatinTherapy
				)
			{
				// As in the other methods, the flag is only ever set to 1 here; it is never reset
				// to 0.
				result.SetDenominatorException(1);
			}
        }
    }
}
