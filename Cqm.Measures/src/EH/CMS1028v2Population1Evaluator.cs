/*
 * Finds a patient's qualifying delivery encounters and counts them through the four population
 * steps of an episode-based proportion measure. PatientPopulation builds the encounter list and
 * stores it in result.Encounters under one shared key. Denominator, DenominatorExclusion and
 * Numerator then read that same entry, so they depend on PatientPopulation having run first and
 * having found at least one encounter. Denominator may replace the stored list and
 * DenominatorExclusion removes entries from it, so the Numerator sees only encounters that
 * survived both. Every count is the number of encounters, not patients.
 */
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EH
{
	/// <summary>
	/// Evaluator for one population logic; its Name and stratum are set in the constructor.
	/// </summary>
	public class CMS1028v2Population1Evaluator : LogicEvaluator
	{
			/// <summary>
			/// Codes and value-set identifiers below are compared as plain strings against
			/// ActivityCode.ValueSets or DischargeCode.ValueSets; a match means the item carries
			/// that value set.
			/// </summary>
			private const string AssessmentPerformed_Dateandtimeofobstetricdelivery = "93857-1";
			private const string AssessmentPerformed_DeliverydateEstimated = "11778-8";
			private const string AssessmentPerformed_EstimatedGestationalAgeatDelivery = "2.16.840.1.113762.1.4.1045.26";
			private const string EncounterPerformed_EDVisitandOBTriage = "2.16.840.1.113762.1.4.1029.369";
			private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
			private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
			private const string LaboratoryTestPerformed_Hematocrit = "2.16.840.1.113762.1.4.1045.114";
			private const string LaboratoryTestPerformed_WhiteBloodCellsCount = "2.16.840.1.113762.1.4.1045.129";
			private const string PhysicalExamPerformed_HeartRate = "8867-4";
			private const string PhysicalExamPerformed_SystolicBloodPressure = "8480-6";
			private const string ProcedurePerformed_BloodTransfusion = "2.16.840.1.113762.1.4.1029.213";
			private const string ProcedurePerformed_DeliveryProcedures = "2.16.840.1.113762.1.4.1045.59";
			private const string ProcedurePerformed_RespiratorySupportProceduresRelatedToCOVID19 = "2.16.840.1.113762.1.4.1029.379";
			private const string ProcedurePerformed_SevereMaternalMorbidityProcedures = "2.16.840.1.113762.1.4.1029.256";
			private const string ValueSet_Anemia = "2.16.840.1.113762.1.4.1029.323";
			private const string ValueSet_Asthma = "2.16.840.1.113883.3.117.1.7.1.271";
			private const string ValueSet_AutoimmuneDisease = "2.16.840.1.113762.1.4.1029.311";
			private const string ValueSet_BariatricSurgery = "2.16.840.1.113762.1.4.1029.317";
			private const string ValueSet_BleedingDisorder = "2.16.840.1.113762.1.4.1029.287";
			/// <summary>
			/// Holds the same string as ProcedurePerformed_BloodTransfusion; the numerator's
			/// transfusion check uses this name.
			/// </summary>
			private const string ValueSet_BloodTransfusion = "2.16.840.1.113762.1.4.1029.213";
			private const string ValueSet_BMIGreaterthan40 = "2.16.840.1.113762.1.4.1029.290";
			private const string ValueSet_CardiacDisease = "2.16.840.1.113762.1.4.1029.341";
			private const string ValueSet_COVID19Confirmed = "2.16.840.1.113762.1.4.1029.373";
			private const string ValueSet_DeliveryProcedures = "2.16.840.1.113762.1.4.1045.59";
			private const string ValueSet_EconomicHousingInstability = "2.16.840.1.113762.1.4.1029.292";
			private const string ValueSet_EstimatedGestationalAgeatDelivery = "2.16.840.1.113762.1.4.1045.26";
			private const string ValueSet_GastrointestinalDisease = "2.16.840.1.113762.1.4.1029.338";
			private const string ValueSet_GestationalDiabetes = "2.16.840.1.113762.1.4.1029.269";
			private const string ValueSet_HIV = "2.16.840.1.113762.1.4.1029.272";
			private const string ValueSet_Hypertension = "2.16.840.1.113762.1.4.1029.332";
			private const string ValueSet_LongTermAnticoagulantUse = "2.16.840.1.113762.1.4.1029.366";
			private const string ValueSet_MentalHealthDisorder = "2.16.840.1.113762.1.4.1029.314";
			private const string ValueSet_MultiplePregnancy = "2.16.840.1.113762.1.4.1029.284";
			private const string ValueSet_NeuromuscularDisease = "2.16.840.1.113762.1.4.1029.308";
			private const string ValueSet_ObstetricalVTE = "2.16.840.1.113762.1.4.1029.363";
			private const string ValueSet_OtherPreeclampsia = "2.16.840.1.113762.1.4.1029.329";
			private const string ValueSet_PatientExpired = "2.16.840.1.113883.3.117.1.7.1.309";
			private const string ValueSet_PlacentaPrevia = "2.16.840.1.113762.1.4.1110.35";
			private const string ValueSet_PlacentalAbruption = "2.16.840.1.113762.1.4.1029.305";
			private const string ValueSet_PlacentalAccretaSpectrum = "2.16.840.1.113762.1.4.1029.302";
			private const string ValueSet_PreexistingDiabetes = "2.16.840.1.113762.1.4.1029.275";
			private const string ValueSet_PresentOnAdmissionEqualNoorUnableToDetermine = "2.16.840.1.113762.1.4.1029.370";
			private const string ValueSet_PresentOnAdmissionEqualYesorExempt = "2.16.840.1.113762.1.4.1110.63";
			private const string ValueSet_PretermBirth = "2.16.840.1.113762.1.4.1029.299";
			private const string ValueSet_PreviousCesarean = "2.16.840.1.113762.1.4.1029.278";
			private const string ValueSet_PulmonaryHypertension = "2.16.840.1.113762.1.4.1029.281";
			private const string ValueSet_RenalDisease = "2.16.840.1.113762.1.4.1029.335";
			private const string ValueSet_RespiratoryConditionsRelatedtoCOVID19 = "2.16.840.1.113762.1.4.1029.376";
			private const string ValueSet_SevereMaternalMorbidityDiagnoses = "2.16.840.1.113762.1.4.1029.255";
			private const string ValueSet_SeverePreeclampsia = "2.16.840.1.113762.1.4.1029.327";
			private const string ValueSet_SubstanceAbuse = "2.16.840.1.113762.1.4.1029.320";
			private const string ValueSet_Thyrotoxicosis = "2.16.840.1.113762.1.4.1029.296";

			/// <summary>
			/// Dictionary key shared by all four steps; each one reads or rewrites the encounter
			/// list stored under it.
			/// </summary>
			private const string DeliveryEncounterWithAgeRange = "Delivery Encounter with Age Range";
			/// <summary>
			/// The constructor registers this name, and Numerator passes the same string to
			/// SetStratum, so the two must match.
			/// </summary>
			public const string Stratum1 = "Stratum 1";

		/// <summary>
		/// Present-on-admission values that let a severe morbidity diagnosis count toward the
		/// numerator; the match is an exact, case-sensitive string comparison.
		/// </summary>
		string[] PresentOnAdmission_NoUnableToDetermine =
		[
			"N",
			"U",
			"W"
		];

		string[] PresentOnAdmission_YesOrExempt =
		[
			"1",
			"Y"
		];

		/// <summary>
		/// Population name and stratum are registered once here, before any patient is evaluated.
		/// </summary>
		public CMS1028v2Population1Evaluator ()
		{
			Name = "Population1";

			AddStratum(Stratum1);
		}

		public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
			// The first Where keeps inpatient encounters that end in the period. The second checks
			// the birth date against the encounter start and the period with year offsets of 8 and
			// 65, and requires a delivery procedure that starts within the hospitalization span
			// around the encounter.
			var deliveryEncounters = patient.EncountersPerformed
				.Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient) && enc.EndsDuring(period))
				.ToList()
				.Where(enc => patient.Birth.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.Low, 8, true)
					&& patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 65, false)
					&& patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_DeliveryProcedures) &&
					pp.StartsDuring(patient.HospitalizationWithEDOBTriageObservation(enc))))
				.ToList();

			// With no qualifying encounter, nothing is stored under the key and no population
			// count is set.
			if (deliveryEncounters.Any())
			{
				result.Encounters.Add(DeliveryEncounterWithAgeRange, deliveryEncounters);
				// Each encounter counts on its own: two qualifying deliveries in the period give a
				// population of 2.
				result.SetPatientPopulation((uint)deliveryEncounters.Count);
			}
		}

		public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period,
			LogicResult result)
		{
			// A calculated gestational age of 0 is treated as unknown, and the last estimate is
			// used instead. Example: calculated 0 with estimate 22 is kept. Calculated 19 is
			// dropped even if the estimate is 25, because the fallback only applies at 0.
			var encsGreaterThanTwentyWeeksPG = result.Encounters[DeliveryEncounterWithAgeRange]
				.Where(enc => (PCMaternal.CalculatedGestationalAge(patient, enc) >= 20)
				 || (PCMaternal.CalculatedGestationalAge(patient, enc) == 0 && PCMaternal.LastEstimatedGestationalAge(patient, enc) >= 20))
				.ToList();

			if (encsGreaterThanTwentyWeeksPG.Any())
			{
				// Replacing the stored list limits the later steps to denominator encounters. When
				// none qualify, the list from PatientPopulation stays as it was.
				result.Encounters[DeliveryEncounterWithAgeRange] = encsGreaterThanTwentyWeeksPG;
				result.SetDenominator((uint)encsGreaterThanTwentyWeeksPG.Count());
			}
		}

		public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period,
			LogicResult result)
		{
			// Both parts are needed: a confirmed COVID-19 diagnosis on the encounter, plus either
			// a related respiratory diagnosis or a respiratory support procedure started during
			// the hospitalization.
			var inpatientWithCOVID19Confirmed = result.Encounters[DeliveryEncounterWithAgeRange]
				.Where(enc =>
					enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(ValueSet_COVID19Confirmed)) &&
					(enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(ValueSet_RespiratoryConditionsRelatedtoCOVID19)) ||
					 patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_RespiratorySupportProceduresRelatedToCOVID19) &&
					pp.StartsDuring(patient.HospitalizationWithEDOBTriageObservation(enc)))))
				.ToList();

			if (inpatientWithCOVID19Confirmed.Count > 0)
			{
				// The exclusion count is taken before removal. The removal then changes the shared
				// list, so excluded encounters never reach the Numerator.
				result.SetDenominatorExclusion((uint)inpatientWithCOVID19Confirmed.Count());

				foreach (var encDenExc in inpatientWithCOVID19Confirmed)
				{
					result.Encounters[DeliveryEncounterWithAgeRange].Remove(encDenExc);
				}
			}
		}
	
		public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
            // An encounter qualifies on any one of four tests. A severe morbidity diagnosis must
            // also carry an N, U or W present-on-admission value on that same diagnosis. The other
            // tests are a severe morbidity procedure or a transfusion started in the
            // hospitalization span, or a discharge code in the expired value set, where a null
            // discharge code counts as no match.
            var encsWithSMMDiagnosis = result.Encounters[DeliveryEncounterWithAgeRange]
                .Where(enc => (enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(ValueSet_SevereMaternalMorbidityDiagnoses) &&
                    PresentOnAdmission_NoUnableToDetermine.Contains(d.PresentOnAdmission))
					|| patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_SevereMaternalMorbidityProcedures) &&
					pp.StartsDuring(patient.HospitalizationWithEDOBTriageObservation(enc)))
                    || (enc.DischargeCode != null && enc.DischargeCode.ValueSets.Contains(ValueSet_PatientExpired))
                    || patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ValueSet_BloodTransfusion) &&
					pp.StartsDuring(patient.HospitalizationWithEDOBTriageObservation(enc)))
                ))
                .ToList();

            // If no encounter meets the conditions, no numerator is set.
            if (encsWithSMMDiagnosis.Count > 0)
            {
                result.SetNumerator((uint)encsWithSMMDiagnosis.Count);
            }

            // Uses the numerator conditions except blood transfusion, so a stay in the numerator
            // only because of a transfusion never sets the stratum.
            var encsStratification1 = encsWithSMMDiagnosis.Where(enc => enc
            .Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(ValueSet_SevereMaternalMorbidityDiagnoses) &&
                    PresentOnAdmission_NoUnableToDetermine.Contains(d.PresentOnAdmission))
                || patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_SevereMaternalMorbidityProcedures) &&
					pp.StartsDuring(patient.HospitalizationWithEDOBTriageObservation(enc)))
                || (enc.DischargeCode != null && enc.DischargeCode.ValueSets.Contains(ValueSet_PatientExpired))).ToList();

            // The stratum is set once per patient when any encounter matches, however many match.
            if (encsStratification1.Count > 0)
            {
                result.SetStratum(Stratum1);
            }
        }
    }
}
