/*
 * Scores a proportion measure over hospital delivery encounters: the outer evaluator registers one
 * population evaluator, which fills the initial population, denominator, exclusion and numerator
 * from a per-patient query object. PatientPopulation builds a fresh CMS334v6Query for the patient
 * and period, and the other three methods read lists from that same instance, so it must run
 * first. Inside the query, each list comes from a private builder passed to GetOrBuild. Builders
 * read each other's lists, forming a chain: age-limited inpatient stays, then deliveries, then
 * gestational age, singleton and first-birth filters, then exclusions and cesarean births.
 * Hospitalization windows are computed per encounter and kept in a dictionary shared by every
 * builder.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Proportion measure for hospital encounters with one population evaluator.
    /// </summary>
    public class CMS334v6Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// Sets the measure id, proportion scoring and episode subject, then registers the single
        /// population evaluator; each population method below reports a count of encounters, not of
        /// patients.
        /// </summary>
        public CMS334v6Evaluator()
        {
            MeasureId = "CMS334v6";
            Scoring = MeasureScoring.Proportion;
            Subject = MeasureSubject.Episode;

            AddLogic(new CMS334v6Population1Evaluator());
        }
    }

    /// <summary>
    /// Evaluates the measure's one population. The Query field stays null until PatientPopulation
    /// assigns it, so calling Denominator, DenominatorExclusion or Numerator first would throw a
    /// NullReferenceException.
    /// </summary>
    public class CMS334v6Population1Evaluator : LogicEvaluator
    {
        public CMS334v6Population1Evaluator()
        {
            Name = "Population1";
        }
        // Constants
        private const string AssessmentPerformed_NoOfBirthsPretermCode = "11637-6";
        private const string AssessmentPerformed_NoOfBirthsTermCode = "11639-2";
        private const string AssessmentPerformed_NoOfParityCode = "11977-6";
        private const string AssessmentPerformed_NoOfPregnanciesCode = "11996-6";
        /// <summary>
        /// Despite its AssessmentPerformed prefix, this value set is matched against encounter
        /// diagnoses in the abnormal-presentation builder.
        /// </summary>
        private const string AssessmentPerformed_AbnormalPresentation = "2.16.840.1.113762.1.4.1045.105";
        private const string AssessmentPerformed_DateAndTimeOfObstetricDeliveryCode = "93857-1";
        private const string AssessmentPerformed_DeliveryDateEstimatedCode = "11778-8";
        private const string AssessmentPerformed_EstimatedGestationalAgeatDelivery = "2.16.840.1.113762.1.4.1045.26";
        private const string EncounterPerformed_EDVisitandOBTriage = "2.16.840.1.113762.1.4.1029.369";
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
        /// <summary>
        /// Dotted identifiers name value sets and are matched through HasActivity. A cesarean
        /// procedure must lie within the hospitalization window, while a delivery procedure only
        /// has to start inside it.
        /// </summary>
        private const string ProcedurePerformed_CesareanBirth = "2.16.840.1.113883.3.117.1.7.1.282";
        private const string ProcedurePerformed_DeliveryProcedures = "2.16.840.1.113762.1.4.1045.59";
        private const string Valueset_37To72PlusWeeksGestation = "2.16.840.1.113762.1.4.1110.68";
        /// <summary>
        /// The singleton, genital herpes, placenta and gestation value sets below are tested
        /// against an encounter's Diagnosis list, not against procedures.
        /// </summary>
        private const string Valueset_DeliveryOfSingleton = "2.16.840.1.113762.1.4.1045.99";
        private const string Valueset_GenitalHerpes = "2.16.840.1.113883.3.464.1003.110.12.1049";
        private const string Valueset_PlacentaAccretaSpectrumPreviaOrVasaPrevia = "2.16.840.1.113762.1.4.1110.37";



        // Top-level criteria
        // Define the population criteria
        private CMS334v6Query? Query;


        /// <summary>
        /// Counts encounters in the singleton, 37-week, first-birth list. An empty list leaves the
        /// result untouched, so no zero denominator is ever written.
        /// </summary>
        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {

            // Criterion id: DenominatorOccurrenceA
            // 1.DenominatorOccurrenceAPopulation1DenominatorFunction
            var singletonDeliveryEncountersAt37PlusWeeksGravida1Parity0NoPreviousBirths =
                Query.SingletonDeliveryEncountersAt37PlusWeeksGravida1Parity0NoPreviousBirths;
            if (singletonDeliveryEncountersAt37PlusWeeksGravida1Parity0NoPreviousBirths.Count > 0)
            {
                result.SetDenominator(singletonDeliveryEncountersAt37PlusWeeksGravida1Parity0NoPreviousBirths.Count);
                // Passes the denominator list to SetInitialPopulation, the same call
                // PatientPopulation makes with the wider age-range delivery list.
                Query.SetInitialPopulation(singletonDeliveryEncountersAt37PlusWeeksGravida1Parity0NoPreviousBirths);
            }
            
        }

        /// <summary>
        /// Both exclusion lists are filtered from the denominator list, so every excluded encounter
        /// is also a denominator encounter.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {

            // Criterion id: DenominatorExclusionOccurrenceA
            // 1.DenominatorExclusionOccurrenceAPopulation1DenominatorExclusionFunction
            var deliveryEncounterWithAbnormalPresentationGenitalHerpesPlacentaPreviaVasaPreviaOrPlacentaAccretaSpectrum =
                Query.DeliveryEncounterWithAbnormalPresentationGenitalHerpesPlacentaPreviaVasaPreviaOrPlacentaAccretaSpectrum;
            if (deliveryEncounterWithAbnormalPresentationGenitalHerpesPlacentaPreviaVasaPreviaOrPlacentaAccretaSpectrum.Count > 0)
            {
                result.SetDenominatorExclusion(deliveryEncounterWithAbnormalPresentationGenitalHerpesPlacentaPreviaVasaPreviaOrPlacentaAccretaSpectrum.Count);
                // Hands the excluded encounters to the query's RemoveAll after their count has
                // been recorded in the result.
                Query.RemoveAll(deliveryEncounterWithAbnormalPresentationGenitalHerpesPlacentaPreviaVasaPreviaOrPlacentaAccretaSpectrum);
            }
            
        }

        /// <summary>
        /// Counts denominator encounters that have a cesarean procedure lying within their
        /// hospitalization window.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {

            // Criterion id: NumeratorOccurrenceA
            // 1.NumeratorOccurrenceAPopulation1NumeratorFunction
            var deliveryEncounterWithCesareanBirth =
                Query.DeliveryEncounterWithCesareanBirth;
            if (deliveryEncounterWithCesareanBirth.Count > 0)
            {
                result.SetNumerator(deliveryEncounterWithCesareanBirth.Count);
            }
            
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // A new query is created on each call, so lists and cached hospitalization windows
            // from an earlier patient are never reused.
            Query = new CMS334v6Query(patient,period);

            // Criterion id: InitialPopulationA
            // 1.InitialPopulationAPopulation1InitialPopulationFunction
            var deliveryEncounterWithAgeRange =
                Query.DeliveryEncounterWithAgeRange;
            if (deliveryEncounterWithAgeRange.Count > 0)
            {
                result.SetPatientPopulation(deliveryEncounterWithAgeRange.Count);
                Query.SetInitialPopulation(deliveryEncounterWithAgeRange);
            }
            
        }


        //Query class
        private class CMS334v6Query : EncounterQuery
        {

            /// <summary>
            /// Cache of hospitalization windows keyed by encounter, filled lazily by
            /// HospitalizationWithEdobTriageObservation; lookups depend on EncounterRef's equality
            /// and hashing.
            /// </summary>
            protected Dictionary<EncounterRef, DateRangeRef> _hospitalizationWithEdobTriageObservation = [];

            public CMS334v6Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period) { }
            /// <summary>
            /// Each property passes its builder and a name to the base GetOrBuild. Builders read
            /// other properties, so reading one list can trigger building the lists it depends on.
            /// </summary>
            public List<EncounterRef> DeliveryEncounterWithAbnormalPresentationGenitalHerpesPlacentaPreviaVasaPreviaOrPlacentaAccretaSpectrum
                { get => GetOrBuild(_buildDeliveryEncounterWithAbnormalPresentationGenitalHerpesPlacentaPreviaVasaPreviaOrPlacentaAccretaSpectrum, "DeliveryEncounterWithAbnormalPresentationGenitalHerpesPlacentaPreviaVasaPreviaOrPlacentaAccretaSpectrum"); }
            public List<EncounterRef> DeliveryEncounterWithAgeRange
                { get => GetOrBuild(_buildDeliveryEncounterWithAgeRange, "DeliveryEncounterWithAgeRange"); }
            public List<EncounterRef> DeliveryEncounterWithCalculatedGestationalAgeGreaterThanOrEqualTo37Weeks
                { get => GetOrBuild(_buildDeliveryEncounterWithCalculatedGestationalAgeGreaterThanOrEqualTo37Weeks, "DeliveryEncounterWithCalculatedGestationalAgeGreaterThanOrEqualTo37Weeks"); }
            public List<EncounterRef> DeliveryEncounterWithCesareanBirth
                { get => GetOrBuild(_buildDeliveryEncounterWithCesareanBirth, "DeliveryEncounterWithCesareanBirth"); }
            public List<EncounterRef> DeliveryEncounterWithEstimatedGestationalAgeGreaterThanOrEqualTo37Weeks
                { get => GetOrBuild(_buildDeliveryEncounterWithEstimatedGestationalAgeGreaterThanOrEqualTo37Weeks, "DeliveryEncounterWithEstimatedGestationalAgeGreaterThanOrEqualTo37Weeks"); }
            public List<EncounterRef> DeliveryEncounterWithGestationalAgeGreaterThanOrEqualto37Weeks
                { get => GetOrBuild(_buildDeliveryEncounterWithGestationalAgeGreaterThanOrEqualto37Weeks, "DeliveryEncounterWithGestationalAgeGreaterThanOrEqualto37Weeks"); }
            public List<EncounterRef> DeliveryEncounterWithGestationalAgeGreaterThanOrEqualTo37WeeksBasedOnCoding
                { get => GetOrBuild(_buildDeliveryEncounterWithGestationalAgeGreaterThanOrEqualTo37WeeksBasedOnCoding, "DeliveryEncounterWithGestationalAgeGreaterThanOrEqualTo37WeeksBasedOnCoding"); }
            public List<EncounterRef> EncounterWithAbnormalPresentation
                { get => GetOrBuild(_buildEncounterWithAbnormalPresentation, "EncounterWithAbnormalPresentation"); }
            public List<EncounterRef> EncounterWithAgeRange
                { get => GetOrBuild(_buildEncounterWithAgeRange, "EncounterWithAgeRange"); }
            public List<EncounterRef> EncounterWithGenitalHerpesPlacentaPreviaVasaPreviaOrPlacentaAccretaSpectrum
                { get => GetOrBuild(_buildEncounterWithGenitalHerpesPlacentaPreviaVasaPreviaOrPlacentaAccretaSpectrum, "EncounterWithGenitalHerpesPlacentaPreviaVasaPreviaOrPlacentaAccretaSpectrum"); }
            public List<EncounterRef> EncounterWithSingletonDelivery
                { get => GetOrBuild(_buildEncounterWithSingletonDelivery, "EncounterWithSingletonDelivery"); }
            public List<EncounterRef> SingletonDeliveryEncountersAt37PlusWeeksGravida1Parity0NoPreviousBirths
                { get => GetOrBuild(_buildSingletonDeliveryEncountersAt37PlusWeeksGravida1Parity0NoPreviousBirths, "SingletonDeliveryEncountersAt37PlusWeeksGravida1Parity0NoPreviousBirths"); }
            
            private List<EncounterRef> _buildDeliveryEncounterWithAbnormalPresentationGenitalHerpesPlacentaPreviaVasaPreviaOrPlacentaAccretaSpectrum()
            {
                //1.DeliveryEncounterWithAbnormalPresentationGenitalHerpesPlacentaPreviaVasaPreviaOrPlacentaAccretaSpectrumPopulation1DenominatorExclusionFunctionunionEncounterWithAbnormalPresentation
                List<EncounterRef> returnValue = [];
                // Union drops duplicates, so an encounter found in both lists is excluded once.
                // For example, A in both and B only in the second gives {A, B}, a count of 2.
                returnValue.AddRange(EncounterWithAbnormalPresentation.Union(EncounterWithGenitalHerpesPlacentaPreviaVasaPreviaOrPlacentaAccretaSpectrum).ToList());
                return returnValue;
            }

            private List<EncounterRef> _buildDeliveryEncounterWithAgeRange()
            {
                //1.DeliveryEncounterWithAgeRangePopulation1InitialPopulationFunctionwhereenc(exists(from enc_ProceduresPerformed pp whereTHIS.HasActivity("2.16.840.1.113762.1.4.1045.59")andstartsduringHospitalizationWithEDOBTriageObservation(enc)))
                List<EncounterRef> returnValue = [];
                // Keeps an age-range stay only if some delivery procedure starts during that
                // encounter's own hospitalization window. The patient's whole procedure list is
                // scanned again for each encounter.
                returnValue.AddRange(EncounterWithAgeRange.Where(enc => _patient.ProceduresPerformed.Any(pp => pp.HasActivity(ProcedurePerformed_DeliveryProcedures) && TemporalOps.StartsDuring(pp, HospitalizationWithEdobTriageObservation(enc)))).ToList());
                return returnValue;
            }

            private List<EncounterRef> _buildDeliveryEncounterWithCalculatedGestationalAgeGreaterThanOrEqualTo37Weeks()
            {
                List<EncounterRef> returnValue = [];
                // First gestational-age branch. A calculated age of 36 fails here, and because it
                // is not 0 it also fails the estimated and coded branches, so that encounter
                // leaves the 37-week list entirely.
                returnValue.AddRange(DeliveryEncounterWithAgeRange.Where(enc => PCMaternal.CalculatedGestationalAge(_patient,enc) >= 37).ToList());
                return returnValue;
            }

            private List<EncounterRef> _buildDeliveryEncounterWithCesareanBirth()
            {
                List<EncounterRef> returnValue = [];
                // Uses During rather than StartsDuring: the cesarean procedure must fall inside
                // the hospitalization window, not merely begin there.
                returnValue.AddRange(SingletonDeliveryEncountersAt37PlusWeeksGravida1Parity0NoPreviousBirths.Where(enc => _patient.ProceduresPerformed.Any(pp => pp.HasActivity(ProcedurePerformed_CesareanBirth) && TemporalOps.During(pp, HospitalizationWithEdobTriageObservation(enc)))).ToList());
                return returnValue;
            }

            private List<EncounterRef> _buildDeliveryEncounterWithEstimatedGestationalAgeGreaterThanOrEqualTo37Weeks()
            {
                List<EncounterRef> returnValue = [];
                // A calculated age of exactly 0 is what sends an encounter to the estimate. For
                // example, calculated 0 with last estimate 38 is kept, while calculated 0 with
                // estimate 0 falls through to the coded branch.
                returnValue.AddRange(DeliveryEncounterWithAgeRange.Where(enc => (PCMaternal.CalculatedGestationalAge(_patient,enc) == 0) && (PCMaternal.LastEstimatedGestationalAge(_patient,enc) >= 37)).ToList());
                return returnValue;
            }

            private List<EncounterRef> _buildDeliveryEncounterWithGestationalAgeGreaterThanOrEqualto37Weeks()
            {
                //1.DeliveryEncounterWithGestationalAgeGreaterThanOrEqualto37WeeksPopulation1DenominatorFunctionunionDeliveryEncounterWithEstimatedGestationalAgeGreaterThanOrEqualTo37Weeksunion
                List<EncounterRef> returnValue = [];
                // The three branches exclude each other through their tests on calculated and
                // estimated age, so Union here joins them in branch order and finds no duplicates
                // to drop.
                returnValue.AddRange(DeliveryEncounterWithCalculatedGestationalAgeGreaterThanOrEqualTo37Weeks.Union(DeliveryEncounterWithEstimatedGestationalAgeGreaterThanOrEqualTo37Weeks).Union(DeliveryEncounterWithGestationalAgeGreaterThanOrEqualTo37WeeksBasedOnCoding).ToList());
                return returnValue;
            }

            private List<EncounterRef> _buildDeliveryEncounterWithGestationalAgeGreaterThanOrEqualTo37WeeksBasedOnCoding()
            {
                List<EncounterRef> returnValue = [];
                // Last resort when both the calculated and estimated ages are 0: a diagnosis from
                // the gestation value set on the encounter qualifies it.
                returnValue.AddRange(DeliveryEncounterWithAgeRange.Where(enc => (PCMaternal.CalculatedGestationalAge(_patient,enc) == 0) && (PCMaternal.LastEstimatedGestationalAge(_patient,enc) == 0) && enc.Diagnosis.Any(d => d.HasActivity(Valueset_37To72PlusWeeksGestation))).ToList());
                return returnValue;
            }

            private List<EncounterRef> _buildEncounterWithAbnormalPresentation()
            {
                List<EncounterRef> returnValue = [];
                // Pairs each encounter with its last abnormal-presentation assessment so that
                // lookup runs once per encounter. The encounter qualifies if the assessment exists
                // and starts during the hospitalization window, or if any diagnosis is in the
                // abnormal-presentation set. The null check comes first, so StartsDuring is never
                // given a null.
                returnValue.AddRange(SingletonDeliveryEncountersAt37PlusWeeksGravida1Parity0NoPreviousBirths.Select(enc => new { enc = enc, lastAbnormalPresentation = PCMaternal.LastAbnormalPresentation(_patient,enc) }).Where(@a => ((@a.lastAbnormalPresentation != null) && TemporalOps.StartsDuring(@a.lastAbnormalPresentation, HospitalizationWithEdobTriageObservation(@a.enc))) || @a.enc.Diagnosis.Any(d => d.HasActivity(AssessmentPerformed_AbnormalPresentation))).Select(a => a.enc).ToList());
                return returnValue;
            }

            /// <summary>
            /// Root of the whole chain: every other list descends from this one. It draws on the
            /// base class's _encounters, keeps inpatient stays whose end falls in the measurement
            /// period, and casts the age to double for Between.
            /// </summary>
            private List<EncounterRef> _buildEncounterWithAgeRange()
            {
                //1.EncounterWithAgeRangePopulation1InitialPopulationUnionFunctionwhereAgeAtStart(enc).Between(8,64,true,true)
                List<EncounterRef> returnValue = [];
                // Inpatient stays ending in the period; both age bounds are inclusive, so patients
                // aged exactly 8 or 64 at encounter start are kept.
                returnValue.AddRange(_encounters.Where(enc => enc.HasActivity(EncounterPerformed_EncounterInpatient) && enc.EndsDuring(_period) && ((double)PatientEvaluatorExtension.AgeAtStart(_patient,enc)).Between(8,64,true,true)).ToList());
                return returnValue;
            }

            private List<EncounterRef> _buildEncounterWithGenitalHerpesPlacentaPreviaVasaPreviaOrPlacentaAccretaSpectrum()
            {
                List<EncounterRef> returnValue = [];
                // A single HasActivity call checks each diagnosis against both the placenta value
                // set and the genital herpes value set.
                returnValue.AddRange(SingletonDeliveryEncountersAt37PlusWeeksGravida1Parity0NoPreviousBirths.Where(enc => enc.Diagnosis.Any(d => d.HasActivity([Valueset_PlacentaAccretaSpectrumPreviaOrVasaPrevia, Valueset_GenitalHerpes]))).ToList());
                return returnValue;
            }

            private List<EncounterRef> _buildEncounterWithSingletonDelivery()
            {
                List<EncounterRef> returnValue = [];
                // Singleton deliveries are chosen by diagnosis alone, independent of gestational
                // age; the two lists meet later through Intersect.
                returnValue.AddRange(DeliveryEncounterWithAgeRange.Where(enc => enc.Diagnosis.Any(d => d.HasActivity(Valueset_DeliveryOfSingleton))).ToList());
                return returnValue;
            }

            private List<EncounterRef> _buildSingletonDeliveryEncountersAt37PlusWeeksGravida1Parity0NoPreviousBirths()
            {
                //1.SingletonDeliveryEncountersAt37PlusWeeksGravida1Parity0NoPreviousBirthsPopulation1DenominatorFunctionwhereenc(LastGravida(enc) = 1 or LastParity(enc) = 0 or (LastHistoryPretermBirth(enc) = 0 and LastHistoryTermBirth(enc) = 0))
                List<EncounterRef> returnValue = [];
                // Intersect keeps the order of the 37-week list and drops duplicates, and any one
                // of the three history tests is enough. For example, gravida 2 with parity 0 is
                // kept; gravida 2, parity 1 with no preterm or term births is kept; gravida 2,
                // parity 1 with one term birth is dropped.
                returnValue.AddRange(DeliveryEncounterWithGestationalAgeGreaterThanOrEqualto37Weeks.Intersect(EncounterWithSingletonDelivery).Where(enc => (PCMaternal.LastGravida(_patient,enc) == 1) || (PCMaternal.LastParity(_patient,enc) == 0) || ((PCMaternal.LastHistoryPretermBirth(_patient,enc) == 0) && (PCMaternal.LastHistoryTermBirth(_patient,enc) == 0))).ToList());
                return returnValue;
            }

            /// <summary>
            /// Computes an encounter's hospitalization window at most once per query instance, then
            /// serves it from the dictionary to every builder that asks.
            /// </summary>
            protected DateRangeRef HospitalizationWithEdobTriageObservation(EncounterRef enc) {
                if (!_hospitalizationWithEdobTriageObservation.TryGetValue(enc, out var returnValue))
                {
                    returnValue = HospitalExtensions.HospitalizationWithEDOBTriageObservation(_patient, enc);
                    _hospitalizationWithEdobTriageObservation[enc] = returnValue;
                }
                return returnValue;
            }
        }
    }
}
