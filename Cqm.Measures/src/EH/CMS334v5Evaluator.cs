/*
 * Evaluates the CMS334v5 proportion measure over delivery encounters rather than over patients.
 * PatientPopulation builds the first list of qualifying inpatient encounters and stores it in
 * result.Encounters under the DeliveryEncounterWithAgeRange key. Denominator, DenominatorExclusion
 * and Numerator then read that same list, narrowing or pruning it, so PatientPopulation must run
 * before them. Each step sets its population count from the number of encounters it matched, cast
 * to uint, and sets nothing when no encounter matches.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System.Linq;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Machine Aligned: True
    /// </summary>
    public class CMS334v5Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// Sets up episode-based proportion scoring with a single logic block, Population1, which
        /// does all the population work.
        /// </summary>
        public CMS334v5Evaluator()
        {
            MeasureId = "CMS334v5";
            Scoring = MeasureScoring.Proportion;
            Subject = MeasureSubject.Episode;
            AddLogic(new CMS334v5Population1Evaluator());
        }
    }

    /// <summary>
    /// Machine Aligned: True
    /// </summary>
    public class CMS334v5Population1Evaluator : LogicEvaluator
    {
        private const string AssessmentPerformed_NoOfBrithsPreterm = "11637-6"; // 2.16.840.1.113883.6.1
        private const string AssessmentPerformed_NoOfBrithsTerm = "11639-2"; // 2.16.840.1.113883.6.1
        private const string AssessmentPerformed_NoOfParity = "11977-6"; // 2.16.840.1.113883.6.1
        private const string AssessmentPerformed_NoOfPregnancies = "11996-6"; // 2.16.840.1.113883.6.1
        private const string AssessmentPerformed_AbnormalPresentation = "2.16.840.1.113762.1.4.1045.105"; // Abnormal Presentation
        private const string AssessmentPerformed_Dateandtimeofobstetricdelivery = "93857-1"; // 2.16.840.1.113883.6.1
        private const string AssessmentPerformed_DeliverydateEstimated = "11778-8"; // 2.16.840.1.113883.6.1
        private const string AssessmentPerformed_EstimatedGestationalAgeatDelivery = "2.16.840.1.113762.1.4.1045.26"; // Estimated Gestational Age at Delivery
        private const string EncounterPerformed_EDVisitandOBTriage = "2.16.840.1.113762.1.4.1029.369"; // ED Visit and OB Triage
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307"; // Encounter Inpatient
        private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143"; // Observation Services
        private const string ProcedurePerformed_CesareanBirth = "2.16.840.1.113883.3.117.1.7.1.282"; // Cesarean Birth
        private const string ProcedurePerformed_DeliveryProcedures = "2.16.840.1.113762.1.4.1045.59"; // Delivery Procedures
        private const string Valueset_DeliveryOfSingleton = "2.16.840.1.113762.1.4.1045.99";
        private const string Valueset_PlacentaPrevia = "2.16.840.1.113762.1.4.1110.37";
        /// <summary>
        /// Key under which the encounter list is passed from one population step to the next
        /// through result.Encounters.
        /// </summary>
        private const string DeliveryEncounterWithAgeRange = "Delivery Encounter with Age Range";

        public CMS334v5Population1Evaluator()
        {
            Name = "Population1";
        }


        /// <summary>
        /// An encounter qualifies when it is coded as inpatient and ends during the period. It must
        /// also pass two StartsBeforeStart checks on the birth: 8 years as an inclusive low bound
        /// against the encounter, and 65 years as a non-inclusive high bound against the period.
        /// Finally, a delivery procedure must start during the hospitalization window that
        /// HospitalizationWithEDOBTriageObservation derives from the encounter.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Note, the order of results are stored in this list
            var DeliveryEncounterWithAgeRangeResult = patient.EncountersPerformed.Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient)
                                 && enc.EndsDuring(period))
                             .Where(enc => patient.Birth.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.Low, 8, true)
                                && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 65, false)
                                && patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_DeliveryProcedures)
                                 && pp.StartsDuring(patient.HospitalizationWithEDOBTriageObservation(enc))))
                             .ToList()
                             ;
            // Nothing is added under the key when no encounter qualifies.
            if (DeliveryEncounterWithAgeRangeResult.Any())
            {
                result.Encounters.Add(DeliveryEncounterWithAgeRange, DeliveryEncounterWithAgeRangeResult);

                result.SetPatientPopulation((uint)DeliveryEncounterWithAgeRangeResult.Count);
            }
        }

        /// <summary>
        /// Keeps stored encounters that pass three filters. The first is term gestation: the
        /// calculated age passes when it is 37 or more, and only a calculated value of exactly 0.0
        /// falls back to the last estimated age. So calculated 0.0 with estimated 38 passes, while
        /// calculated 36 fails whatever was estimated. The second needs a singleton delivery
        /// diagnosis on the encounter. The third needs gravida equal to 1, a recorded parity of 0,
        /// or recorded term and preterm birth histories that are both 0.
        /// </summary>
        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Note, the order of results are stored in this list
            var DeliveryEncounterWithAgeRangeResult = result.Encounters[DeliveryEncounterWithAgeRange].Where(enc => patient.CalculatedGestationalAge(enc) >= 37.0
                         || patient.CalculatedGestationalAge(enc) == 0.0 && patient.LastEstimatedGestationalAge(enc) >= 37.0)
                     .Where(enc => enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Valueset_DeliveryOfSingleton)))
                     .Where(enc => (patient.LastGravida(enc) == 1.0
                          || patient.LastParity(enc).HasValue && patient.LastParity(enc).Value == 0.0
                          || patient.LastHistoryTermBirth(enc).HasValue && patient.LastHistoryTermBirth(enc).Value == 0.0 && patient.LastHistoryPretermBirth(enc).HasValue && patient.LastHistoryPretermBirth(enc).Value == 0.0))
                     .ToList()
                     ;
            if (DeliveryEncounterWithAgeRangeResult.Any())
            {

                // Replaces the stored list with the narrowed one, which DenominatorExclusion and
                // Numerator then read.
                result.Encounters[DeliveryEncounterWithAgeRange] = DeliveryEncounterWithAgeRangeResult;

                result.SetDenominator((uint)DeliveryEncounterWithAgeRangeResult.Count());
            }
        }

        /// <summary>
        /// An encounter is excluded when its last abnormal presentation assessment exists and
        /// occurs during it, or when any of its diagnoses falls in the abnormal presentation or
        /// placenta previa value sets. The null check must come first because During is then called
        /// on the returned assessment.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Note, the order of results are stored in this list
            var DeliveryEncounterWithAgeRangeResult = result.Encounters[DeliveryEncounterWithAgeRange].Where(enc =>
                (
                 (patient.LastAbnormalPresentation(enc) != null && patient.LastAbnormalPresentation(enc).During(enc))
                   || enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(AssessmentPerformed_AbnormalPresentation)
                            || d.ActivityCode.ValueSets.Contains(Valueset_PlacentaPrevia)))
                )
                .ToList()
                ;
            if (DeliveryEncounterWithAgeRangeResult.Count > 0)
            {

                // The exclusion count comes from the matched list, so removing entries afterward
                // does not change it.
                result.SetDenominatorExclusion((uint)DeliveryEncounterWithAgeRangeResult.Count());
                // remove exclusion
                foreach (var lst in DeliveryEncounterWithAgeRangeResult)
                {
                    // Removing excluded encounters from the shared list keeps them out of
                    // Numerator, which reads the same key next.
                    result.Encounters[DeliveryEncounterWithAgeRange].Remove(lst);
                }
            }
        }

        /// <summary>
        /// Counts remaining encounters with a cesarean birth procedure that falls during the
        /// hospitalization window of the encounter. Here the procedure must lie During the window,
        /// whereas PatientPopulation only needs the delivery procedure to start in it.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Note, the order of results are stored in this list
            var CMS334v5Numerator = result.Encounters[DeliveryEncounterWithAgeRange].Where(enc => patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_CesareanBirth)
                     && pp.During(patient.HospitalizationWithEDOBTriageObservation(enc))))
                 .ToList()
                ;
            if (CMS334v5Numerator.Count > 0)
            {
                result.SetNumerator((uint)CMS334v5Numerator.Count);
            }
        }
    }
}
