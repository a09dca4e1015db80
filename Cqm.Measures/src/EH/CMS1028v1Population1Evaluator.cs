/*
 * Evaluates one population per patient by narrowing a list of inpatient encounters step by step.
 * PatientPopulation builds the list and stores it in result.Encounters under "Delivery Encounter
 * with Age Range". Denominator, DenominatorExclusion and Numerator each read that entry, so they
 * depend on PatientPopulation having run first and found at least one encounter. Denominator may
 * replace the entry with a shorter list, and DenominatorExclusion removes excluded encounters from
 * it, so Numerator counts only stays that survive both steps. Every count passed to the result is
 * a number of encounters, cast to uint.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using static Cqm.Measures.Utils.TemporalBound;
using static Cqm.Measures.Utils.TemporalUnit;

namespace Cqm.Measures.EH;

public class CMS1028v1Population1Evaluator : LogicEvaluator
{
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

        private const string DeliveryEncounterWithAgeRange = "Delivery Encounter with Age Range";

        /// <summary>
        /// Public so callers can refer to the stratum by the same string that the constructor
        /// registers and Numerator sets.
        /// </summary>
        public const string Stratum1 = "Stratum 1";

        /// <summary>
        /// Present-on-admission flags that let a numerator diagnosis match; a diagnosis whose flag
        /// is anything else, or null, does not match.
        /// </summary>
        private string[] PresentOnAdmission_NoUnableToDetermine = new string[3] { "N", "U", "W" };

        private string[] PresentOnAdmission_YesOrExempt = new string[2] { "1", "Y" };

        /// <summary>
        /// Registers Stratum 1 at construction; Numerator later sets it by the same string.
        /// </summary>
        public CMS1028v1Population1Evaluator()
        {
                Name = "Population1";
                AddStratum(Stratum1);
        }

        /// <summary>
        /// Builds the shared encounter list and sets the population count to its size, so two
        /// qualifying stays give a count of 2.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
                // An encounter qualifies when its code is in the value set held by
                // EncounterPerformed_EncounterInpatient and it ends during the period. Two birth
                // checks must also pass, one against the encounter start with 8 years and one
                // against the period with 65 years. Finally, a procedure from the
                // DeliveryProcedures value set must start during the hospitalization that
                // HospitalizationWithEDOBTriageObservation returns for that encounter.
                List<EncounterRef> list = patient.EncountersPerformed.Where((EncounterRef enc) => enc.ActivityCode!.ValueSets.Contains("2.16.840.1.113883.3.666.5.307") && enc.EndsDuring(period)).ToList().Where((EncounterRef enc) => patient.Birth.StartsBeforeStart(enc, Year, Low, 8, true) && patient.Birth.StartsBeforeStart(period, Year, High, 65, false) && patient.ProceduresPerformed.Any((ProcedureRef pp) => pp.ActivityCode!.ValueSets.Contains("2.16.840.1.113762.1.4.1045.59") && pp.StartsDuring(patient.HospitalizationWithEDOBTriageObservation(enc)!)) ).ToList();
                // With no qualifying encounter nothing is stored, so the later methods find no
                // entry under the key.
                if (list.Any())
                {
                        result.Encounters.Add("Delivery Encounter with Age Range", list);
                        result.SetPatientPopulation((uint)list.Count);
                }
        }

        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
                // Keeps a stay when the calculated gestational age is at least 20. The last
                // estimate is used only when the calculated age is exactly 0.0. For example,
                // calculated 0 with estimate 24 is kept, but calculated 18 with estimate 30 is
                // dropped because the fallback is never reached.
                List<EncounterRef> list = result.Encounters["Delivery Encounter with Age Range"].Where((EncounterRef enc) => patient.CalculatedGestationalAge(enc) >= 20.0 || (patient.CalculatedGestationalAge(enc) == 0.0 && patient.LastEstimatedGestationalAge(enc) >= 20.0)).ToList();
                if (list.Any())
                {
                        // The list is overwritten only when at least one stay passes.
                        result.Encounters["Delivery Encounter with Age Range"] = list;
                        result.SetDenominator((uint)list.Count());
                }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
                // Excludes a stay only when it has a diagnosis in the COVID19Confirmed value set
                // and also either a diagnosis in the respiratory-conditions value set or a
                // respiratory-support procedure starting during that stay's hospitalization. A
                // confirmed diagnosis alone is not enough.
                List<EncounterRef> list = result.Encounters["Delivery Encounter with Age Range"].Where((EncounterRef enc) => enc.Diagnosis.Any((EncounterDiagnosisRef d) => d.ActivityCode!.ValueSets.Contains("2.16.840.1.113762.1.4.1029.373")) && (enc.Diagnosis.Any((EncounterDiagnosisRef d) => d.ActivityCode!.ValueSets.Contains("2.16.840.1.113762.1.4.1029.376")) || patient.ProceduresPerformed.Any((ProcedureRef pp) => pp.ActivityCode!.ValueSets.Contains("2.16.840.1.113762.1.4.1029.379") && pp.StartsDuring(patient.HospitalizationWithEDOBTriageObservation(enc)!))) ).ToList();
                if (list.Count > 0)
                {
                        // The exclusion count is the number of excluded stays. For example, 3
                        // stays with 1 excluded give an exclusion count of 1 and leave 2 stays for
                        // Numerator.
                        result.SetDenominatorExclusion((uint)list.Count());
                        // Iterates the separate filtered list while removing from the stored one,
                        // so the stored list is never modified during its own enumeration.
                        foreach (EncounterRef item in list)
                        {
                                result.Encounters["Delivery Encounter with Age Range"].Remove(item);
                        }
                }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
                // A stay counts when any one of four conditions holds. The first is a
                // severe-morbidity diagnosis flagged N, U or W for present on admission. The
                // second is a severe-morbidity procedure during the hospitalization. The third is
                // a discharge code in the PatientExpired value set, with a null discharge code
                // skipped. The fourth is a blood transfusion during the hospitalization.
                List<EncounterRef> list = (from enc in result.Encounters["Delivery Encounter with Age Range"]
                        where enc.Diagnosis.Any((EncounterDiagnosisRef d) => d.ActivityCode!.ValueSets.Contains("2.16.840.1.113762.1.4.1029.255") && PresentOnAdmission_NoUnableToDetermine.Contains(d.PresentOnAdmission)) || patient.ProceduresPerformed.Any((ProcedureRef pp) => pp.ActivityCode!.ValueSets.Contains("2.16.840.1.113762.1.4.1029.256") && pp.StartsDuring(patient.HospitalizationWithEDOBTriageObservation(enc)!)) || (enc.DischargeCode != null && enc.DischargeCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.309")) || patient.ProceduresPerformed.Any((ProcedureRef pp) => pp.ActivityCode!.ValueSets.Contains("2.16.840.1.113762.1.4.1029.213") && pp.StartsDuring(patient.HospitalizationWithEDOBTriageObservation(enc)!))
                        select enc).ToList();
                // With no matching stay the numerator is left unset rather than set to zero.
                if (list.Count > 0)
                {
                        result.SetNumerator((uint)list.Count);
                }

                // The stratum reuses the numerator criteria except blood transfusion, so a stay
                // in the numerator only because of a transfusion never sets Stratum 1.
                if ((from enc in list
                        where enc.Diagnosis.Any((EncounterDiagnosisRef d) => d.ActivityCode!.ValueSets.Contains("2.16.840.1.113762.1.4.1029.255") && PresentOnAdmission_NoUnableToDetermine.Contains(d.PresentOnAdmission)) || patient.ProceduresPerformed.Any((ProcedureRef pp) => pp.ActivityCode!.ValueSets.Contains("2.16.840.1.113762.1.4.1029.256") && pp.StartsDuring(patient.HospitalizationWithEDOBTriageObservation(enc)!)) || (enc.DischargeCode != null && enc.DischargeCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.309"))
                        select enc).ToList().Count > 0)
                {
                        // Set at most once per call, however many stays match the stratum
                        // criteria.
                        result.SetStratum("Stratum 1");
                }
        }
}
