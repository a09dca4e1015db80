/*
 * Computes the episode-based populations for one delivery measure from one shared encounter list
 * per patient. PatientPopulation builds the list of qualifying inpatient delivery encounters and
 * stores it in result.Encounters under the DeliveryEncounterWithAgeRange key. Denominator narrows
 * that stored list, DenominatorExclusion removes excluded encounters from it, and Numerator counts
 * the encounters that remain. Every later method reads the list by that key, so PatientPopulation
 * must run first, and each count reflects what the earlier steps left in the list.
 */
using Cqm.Models.Core;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EH
{
    public class CMS334v4Population1Evaluator : LogicEvaluator
    {
        #region LibraryId
        
        /// <summary>
        /// Identifiers compared against the ValueSets collections of activity and diagnosis codes.
        /// </summary>
        private const string AssessmentPerformed_NoOfBrithsPreterm = "11637-6";
        
        private const string AssessmentPerformed_NoOfBrithsTerm = "11639-2";
        
        private const string AssessmentPerformed_NoOfParity = "11977-6";
        
        private const string AssessmentPerformed_NoOfPregnancies = "11996-6";
        
        private const string AssessmentPerformed_AbnormalPresentation = "2.16.840.1.113762.1.4.1045.105";
        
        private const string AssessmentPerformed_Dateandtimeofobstetricdelivery = "93857-1";
        
        private const string AssessmentPerformed_DeliverydateEstimated = "11778-8";
        
        private const string AssessmentPerformed_EstimatedGestationalAgeatDelivery = "2.16.840.1.113762.1.4.1045.26";
        
        private const string EncounterPerformed_EDVisitandOBTriage = "2.16.840.1.113762.1.4.1029.369";
        
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        
        private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
        
        private const string ProcedurePerformed_CesareanBirth = "2.16.840.1.113883.3.117.1.7.1.282";
        
        private const string ProcedurePerformed_DeliveryProcedures = "2.16.840.1.113762.1.4.1045.59";

        private const string Valueset_DeliveryOfSingleton = "2.16.840.1.113762.1.4.1045.99";

        private const string Valueset_PlacentaPrevia = "2.16.840.1.113762.1.4.1110.37";

        /// <summary>
        /// A dictionary key rather than a value set: it names the encounter list passed between the
        /// population methods through result.Encounters.
        /// </summary>
        private const string DeliveryEncounterWithAgeRange = "Delivery Encounter with Age Range";

        #endregion
        /// <summary>
        /// Each population evaluator is identified by this name.
        /// </summary>
        public CMS334v4Population1Evaluator()
        {
            Name = "Population1";
        }
        
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Three filters run in turn. First, the encounter must be in the inpatient value set
            // and end during the period. Second, it must pass both StartsBeforeStart checks on the
            // birth date: a low bound of 8 years against the encounter start with abutting
            // allowed, and a high bound of 65 years against the period start without abutting.
            // Third, a delivery procedure must start during the span that
            // HospitalizationWithEDOBTriageObservation returns for the encounter, not merely
            // during the encounter itself.
            var Valueset_DeliveryOfSingleton1 = new List<EncounterRef>(new List<EncounterRef>(new List<EncounterRef>(patient.EncountersPerformed.Where(enc => 
            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient) && 
            TemporalOps.EndsDuring(enc, period)))
            /* Encounter Inpatient (Encounter Performed) EndsDuring Measurement Period */)
            .Where(enc => TemporalOps.StartsBeforeStart(patient.Birth, enc, TemporalUnit.Year, TemporalBound.Low, 8, allowAbutting: true) && 
                TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 65, allowAbutting: false) && 
                patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_DeliveryProcedures) && 
                    TemporalOps.StartsDuring(pp, patient.HospitalizationWithEDOBTriageObservation(enc)))));

            // When no encounter qualifies, nothing is stored and the population count stays unset.
            if (Valueset_DeliveryOfSingleton1.Any())
            {
                // This list is the object that the later methods filter and remove items from.
                result.Encounters.Add(DeliveryEncounterWithAgeRange, Valueset_DeliveryOfSingleton1);
                result.SetPatientPopulation((uint)Valueset_DeliveryOfSingleton1.Count);
            }
        }

        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // An encounter passes when the calculated gestational age is 37 or more. Only when
            // that value is exactly 0.0 is the last estimated age consulted. For example, a
            // calculated 0.0 with an estimate of 38 passes, while a calculated 36.5 fails even if
            // the estimate is 39.
            var DeliveryEncounterWithAgeRange1 = new List<EncounterRef>(
                new List<EncounterRef>(
                    new List<EncounterRef>(
                        result.Encounters[DeliveryEncounterWithAgeRange])
                    .Where(enc => PCMaternal.CalculatedGestationalAge(patient, enc) >= 37.0 || 
                        (PCMaternal.CalculatedGestationalAge(patient, enc) == 0.0 && (PCMaternal.LastEstimatedGestationalAge(patient, enc) >= 37.0))))
                .Where(enc => enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Valueset_DeliveryOfSingleton)))
                .Where(enc =>
                {
                    // Passes on any one of three conditions: gravida equals 1, parity equals 0, or
                    // both the term and preterm history counts equal 0. For example, gravida 2,
                    // parity 1 and term 1 fails.
                    var PCMaternal1 = PCMaternal.LastGravida(patient, enc);
                    var PCMaternal2 = PCMaternal.LastParity(patient, enc);
                    var PCMaternal3 = PCMaternal.LastHistoryTermBirth(patient, enc);
                    var PCMaternal4 = PCMaternal.LastHistoryPretermBirth(patient, enc);
                    if ((PCMaternal1 == 1) ||
                        (PCMaternal2 == 0) ||
                        ((PCMaternal3 == 0) && (PCMaternal4 == 0)))
                    {
                        return true;
                    }
                    return false;
                }));

            if (DeliveryEncounterWithAgeRange1.Any())
            {
                // Replacing the stored list means exclusion and numerator see only denominator
                // encounters.
                result.Encounters[DeliveryEncounterWithAgeRange] = DeliveryEncounterWithAgeRange1;
                result.SetDenominator((uint)DeliveryEncounterWithAgeRange1.Count());
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // An encounter is excluded if its latest abnormal presentation falls within it, or if
            // it carries a diagnosis in the abnormal presentation or placenta previa value set.
            var DenominatorExclusion1 = new List<EncounterRef>(result.Encounters[DeliveryEncounterWithAgeRange].Where(
                enc =>
                {
                    var latestEncAP = PCMaternal.LastAbnormalPresentation(patient, enc);    // Abnormal Presentation
                    // A null result means none was found, so only the diagnosis check can exclude
                    // the encounter.
                    if (latestEncAP != null && TemporalOps.During(latestEncAP, enc))
                    {   
                        return true;
                    }

                    if (enc.Diagnosis.Any(d =>
                    d.ActivityCode.ValueSets.Contains(AssessmentPerformed_AbnormalPresentation) ||
                    d.ActivityCode.ValueSets.Contains(Valueset_PlacentaPrevia)))
                    {
                        return true;
                    }
                    return false;
                }));

            if (DenominatorExclusion1.Count > 0)
            {
                result.SetDenominatorExclusion((uint)DenominatorExclusion1.Count());
                foreach (var item in DenominatorExclusion1)
                {
                    // Removing excluded encounters from the shared list keeps them out of the
                    // numerator count.
                    result.Encounters[DeliveryEncounterWithAgeRange].Remove(item);
                }
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // An encounter counts when a cesarean procedure lies entirely within its
            // hospitalization span. The stored list is read here but not changed.
            var Numerator1 = new List<EncounterRef>(result.Encounters[DeliveryEncounterWithAgeRange]).Where(
                enc => patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_CesareanBirth) && TemporalOps.During(pp, patient.HospitalizationWithEDOBTriageObservation(enc))));
            if (Numerator1.Count() > 0)
            {
                result.SetNumerator((uint)Numerator1.Count());
            }
        }
    }
}
