/*
 * Evaluates one episode-based continuous-variable measure per patient. PatientPopulation pairs
 * each qualifying inpatient encounter with the latest-starting emergency visit that passes a
 * timing test, plus an admit order or an admit-result assessment. It stores these tuples in
 * result.Tuples under one main key and two stratum keys, and sets the counts.
 * MeasurePopulationExclusion reads those lists back, removes excluded tuples in place and records
 * how many it removed. MeasureObservation turns each remaining tuple into minutes. Both later
 * methods do nothing unless PatientPopulation has already stored the tuples in the same
 * LogicResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH
{
    public class CMS111v10Evaluator : MeasureEvaluator
    {
        public CMS111v10Evaluator()
        {
            MeasureId = "CMS111v10";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.ContinuousVariable;
            Operator = MeasureObservationOp.Median;

            // This is the only logic registered, so every population, exclusion and observation
            // result for this measure comes from CMS111v10Population1Evaluator.
            AddLogic(new CMS111v10Population1Evaluator());
        }
    }

    /// <summary>
    /// Holds no per-patient state: everything computed for a patient lives in the LogicResult
    /// passed to each override.
    /// </summary>
    public class CMS111v10Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value-set identifiers are compared against a coded element's ValueSets collection, and
        /// an element matches when its collection contains the identifier.
        /// </summary>
        const string DiagnosisActive_PsychiatricMentalHealthPatient = "2.16.840.1.113883.3.117.1.7.1.299";
        const string EncounterOrder_DecisiontoAdmittoHospitalInpatient = "2.16.840.1.113883.3.117.1.7.1.295";
        const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
        const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        const string HospitalSettings = "2.16.840.1.113762.1.4.1111.126";
        const string AssessmentPerformed_EmergencyDepartmentEvaluation = "2.16.840.1.113762.1.4.1111.163";
        const string AdmitInpatient = "2.16.840.1.113762.1.4.1111.164";
        /// <summary>
        /// Stratum names serve both as stratum keys in the result and as prefixes of the stratum
        /// tuple keys, so renaming one changes both.
        /// </summary>
        const string Stratum1 = "Stratum 1";
        const string Stratum2 = "Stratum 2";
        /// <summary>
        /// Key for the unstratified tuple list. Each stratum key is the stratum name concatenated
        /// directly with this text, with no separator, e.g. "Stratum 1Occurrence A of ...".
        /// </summary>
        const string OccurrenceAofEncounterPerformed_EncounterInpatient =
            "Occurrence A of Encounter, Performed: Encounter Inpatient";

        public CMS111v10Population1Evaluator()
        {
            Name = "Population1";
            AddStratum(Stratum1);
            AddStratum(Stratum2);
        }
        
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Inpatient encounters are filtered first (value set, end during the period,
            // LengthOfStay check with 120) and materialised. Each is then mapped to a tuple of
            // (inpatient, emergency visit, order, assessment). A failed match yields an all-null
            // tuple, which the final Where drops.
            var encountersInpatientOccurrenceA = patient.EncountersPerformed
                .Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient)
                        && enc.EndsDuring(period) && enc.LengthOfStay(120, TemporalBound.Low, true))
                .ToList()
                .Select(encPerfInp =>
                {
                    // This query is deferred, so Count and OrderBy below each re-run the timing
                    // tests against EncountersPerformed.
                    var encounterPerformedEds = patient.EncountersPerformed
                        .Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentVisit)
                            && (enc.EndsBeforeStart(encPerfInp, TemporalUnit.Hour, TemporalBound.High, 1, true)
                                || enc.StartsConcurrent(encPerfInp)));

                    EncounterRef encounterPerformedEdsOccurrenceA = null;
                    // With no candidate the reference stays null, and the null-conditional check
                    // below rejects the encounter.
                    if (encounterPerformedEds.Count() > 0)
                    {
                        // Picks the candidate with the latest EffectiveTime.Low. OrderBy is
                        // stable, so among equal start times the one last in EncountersPerformed
                        // order wins.
                        encounterPerformedEdsOccurrenceA = encounterPerformedEds
                                .OrderBy(d => d.EffectiveTime.Low)
                                .LastOrDefault();
                    }

                    // The chosen visit needs a Location whose own code is in the emergency visit
                    // value set, because the order and assessment searches below are timed against
                    // that location.
                    if (encounterPerformedEdsOccurrenceA?.Location != null &&
                        encounterPerformedEdsOccurrenceA.Location.ActivityCode.ValueSets
                                .Contains(EncounterPerformed_EmergencyDepartmentVisit))
                    {
                        // Takes the first admit-decision order that starts during the chosen visit
                        // and passes StartsBeforeEnd against its location; any later matches are
                        // ignored.
                        var encounterOrder = patient.EncounterOrders.FirstOrDefault(encOrd =>
                            encOrd.ActivityCode.ValueSets.Contains(
                                EncounterOrder_DecisiontoAdmittoHospitalInpatient) &&
                            encOrd.StartsDuring(encounterPerformedEdsOccurrenceA) &&
                            encOrd.StartsBeforeEnd(encounterPerformedEdsOccurrenceA.Location, TemporalUnit.Minute,
                                TemporalBound.Low, 0, false));

                        // The assessment is searched even when an order exists, so a tuple can
                        // carry both.
                        var assessmentPerformed = patient.AssessmentPerformed.FirstOrDefault(encOrd =>
                            encOrd.ActivityCode.ValueSets.Contains(AssessmentPerformed_EmergencyDepartmentEvaluation) &&
                            encOrd.StartsDuring(encounterPerformedEdsOccurrenceA) &&
                            encOrd.StartsBeforeEnd(encounterPerformedEdsOccurrenceA.Location, TemporalUnit.Minute,
                                TemporalBound.Low, 0, false));

                        // An order alone qualifies the encounter, and the assessment, possibly
                        // null, is kept in Item4.
                        if (encounterOrder != null)
                        {
                            return (
                                encPerfInp,
                                encounterPerformedEdsOccurrenceA,
                                encounterOrder,
                                assessmentPerformed
                            );
                        }

                        // Without an order, the assessment qualifies only if its result code is in
                        // AdmitInpatient; a missing result or code falls through to rejection.
                        // Tuples kept here have Item3 null, which MOBS handles by using Item4's
                        // start.
                        if (assessmentPerformed != null &&
                            assessmentPerformed.Result != null &&
                            assessmentPerformed.Result.Code != null
                            && assessmentPerformed.Result.Code.ValueSets.Contains(AdmitInpatient))
                        {
                            return (
                                encPerfInp,
                                encounterPerformedEdsOccurrenceA,
                                encounterOrder,
                                assessmentPerformed
                            );
                        }
                    }

                    // Rejection marker: a null Item1 is what the following Where filters out.
                    return (
                        null as EncounterRef,
                        null as EncounterRef,
                        null as EncounterRef,
                        null as AssessmentPerformedRef
                    );
                })
                .Where(t => t.Item1 != null)
                .ToList();
            
            // With no qualifying encounters no keys are stored, so the exclusion and observation
            // steps skip this patient.
            if (encountersInpatientOccurrenceA.Count > 0)
            {
                // MSRPOPLEX later trims this stored list in place, so the count set here is the
                // count before exclusions.
                result.Tuples.Add(OccurrenceAofEncounterPerformed_EncounterInpatient, encountersInpatientOccurrenceA);
                result.SetPatientPopulation((uint) encountersInpatientOccurrenceA.Count);

                // Process Stratum 1 Population
                var encountersInpOccurrenceAStratum1 = encountersInpatientOccurrenceA
                    .Where(enct => enct.Item1.PrincipalDiagnosis == null
                                || !enct.Item1.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(DiagnosisActive_PsychiatricMentalHealthPatient))
                    .ToList();
                if (encountersInpOccurrenceAStratum1.Count > 0)
                {
                    // The resulting key is "Stratum 1" followed directly by the main key text.
                    result.Tuples.Add($"{Stratum1}{OccurrenceAofEncounterPerformed_EncounterInpatient}", encountersInpOccurrenceAStratum1);
                    result.SetStratumIPOP(Stratum1, (uint) encountersInpOccurrenceAStratum1.Count);
                }

                // Process Stratum 2 Population
                var encountersInpOccurrenceAStratum2 = encountersInpatientOccurrenceA
                    .Where(enct => enct.Item1.PrincipalDiagnosis != null
                                   && enct.Item1.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(DiagnosisActive_PsychiatricMentalHealthPatient))
                    .ToList();
                // The two stratum filters are exact complements, so every tuple lands in exactly
                // one stratum and the stratum counts add up to the population count.
                if (encountersInpOccurrenceAStratum2.Count > 0)
                {
                    result.Tuples.Add($"{Stratum2}{OccurrenceAofEncounterPerformed_EncounterInpatient}", encountersInpOccurrenceAStratum2);
                    result.SetStratumIPOP(Stratum2, (uint) encountersInpOccurrenceAStratum2.Count);
                }
            }
        }
        
        public override void MeasurePopulationExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Casts back to the exact list type PatientPopulation stored; any other stored type
            // would throw InvalidCastException.
            if (result.Tuples.ContainsKey(OccurrenceAofEncounterPerformed_EncounterInpatient))
            {
                var encounterInpatientOccurrenceA =
                    (List<(EncounterRef, EncounterRef, EncounterRef, AssessmentPerformedRef)>) result.Tuples[OccurrenceAofEncounterPerformed_EncounterInpatient];
                // MSRPOPLEX removes the excluded tuples from this stored list, so
                // MeasureObservation later sees only the remaining ones.
                result.SetMeasurePopulationExclusion(MSRPOPLEX(patient, encounterInpatientOccurrenceA));
            }
            
            // The stratum lists were built by separate ToList calls, so removals from the main
            // list do not reach them, and each stratum is trimmed by its own call.
            if (result.Tuples.ContainsKey($"{Stratum1}{OccurrenceAofEncounterPerformed_EncounterInpatient}"))
            {
                var encounterInpatientOccurrenceAStratum1 =
                    (List<(EncounterRef, EncounterRef, EncounterRef, AssessmentPerformedRef)>) result.Tuples[$"{Stratum1}{OccurrenceAofEncounterPerformed_EncounterInpatient}"];
                result.SetStratumMSRPOPLEX(Stratum1, MSRPOPLEX(patient, encounterInpatientOccurrenceAStratum1));
            }

            if (result.Tuples.ContainsKey($"{Stratum2}{OccurrenceAofEncounterPerformed_EncounterInpatient}"))
            {
                var encounterInpatientOccurrenceAStratum2 =
                    (List<(EncounterRef, EncounterRef, EncounterRef, AssessmentPerformedRef)>) result.Tuples[$"{Stratum2}{OccurrenceAofEncounterPerformed_EncounterInpatient}"];
                result.SetStratumMSRPOPLEX(Stratum2, MSRPOPLEX(patient, encounterInpatientOccurrenceAStratum2));
            }
        }
        
        /// <summary>
        /// Removes, in place, tuples whose emergency visit has a HospitalSettings participant and
        /// passes the same EndsBeforeStart/StartsConcurrent test against the inpatient encounter
        /// that was used to choose the visit. It returns how many were removed; for example, three
        /// tuples with one match leave two and return 1.
        /// </summary>
        private uint MSRPOPLEX(PatientRoot patient,
            List<(EncounterRef, EncounterRef, EncounterRef, AssessmentPerformedRef)> encounterTuple)
        {
            if (encounterTuple == null || encounterTuple.Count <= 0)
                return 0;
            
            // The matches are materialised before removal, because removing from the list while
            // Where still enumerates it would throw. Item2 is non-null here, since
            // PatientPopulation only keeps tuples whose visit passed the Location check.
            var exclusions = encounterTuple
                .Where(enct => enct.Item2.Participants != null &&
                               enct.Item2.Participants.Any(trans =>
                                   trans.ActivityCode != null &&
                                   trans.ActivityCode.ValueSets.Contains(HospitalSettings) &&
                                   (enct.Item2.EndsBeforeStart(enct.Item1, TemporalUnit.Hour,
                                        TemporalBound.High, 1, true) ||
                                    enct.Item2.StartsConcurrent(enct.Item1))))
                .ToList();
            
            if (exclusions.Count > 0)
            {
                foreach (var exclusion in exclusions)
                {
                    // List.Remove deletes the first element equal to the tuple, comparing tuples
                    // element by element.
                    encounterTuple.Remove(exclusion);
                }
            }

            return (uint) exclusions.Count;
        }
        
        public override void MeasureObservation(MeasureSubject subject, PatientRoot patient,
            MeasurementPeriod period, LogicResult result)
        {
            // These lists have already been trimmed by MeasurePopulationExclusion when that step
            // ran first.
            if (result.Tuples.ContainsKey(OccurrenceAofEncounterPerformed_EncounterInpatient))
            {
                var encounterInpatientOccurrenceA =
                    (List<(EncounterRef, EncounterRef, EncounterRef, AssessmentPerformedRef)>) result.Tuples[OccurrenceAofEncounterPerformed_EncounterInpatient];
                result.SetMeasureObservationResult(MOBS(encounterInpatientOccurrenceA));
            }
            
            if (result.Tuples.ContainsKey($"{Stratum1}{OccurrenceAofEncounterPerformed_EncounterInpatient}"))
            {
                var encounterInpatientOccurrenceAStratum1 =
                    (List<(EncounterRef, EncounterRef, EncounterRef, AssessmentPerformedRef)>) result.Tuples[$"{Stratum1}{OccurrenceAofEncounterPerformed_EncounterInpatient}"];
                result.SetMeasureObservationStratumResult(Stratum1, MOBS(encounterInpatientOccurrenceAStratum1));
            }

            if (result.Tuples.ContainsKey($"{Stratum2}{OccurrenceAofEncounterPerformed_EncounterInpatient}"))
            {
                var encounterInpatientOccurrenceAStratum2 =
                    (List<(EncounterRef, EncounterRef, EncounterRef, AssessmentPerformedRef)>) result.Tuples[$"{Stratum2}{OccurrenceAofEncounterPerformed_EncounterInpatient}"];
                result.SetMeasureObservationStratumResult(Stratum2, MOBS(encounterInpatientOccurrenceAStratum2));
            }
        }
        
        /// <summary>
        /// Returns one value per tuple: the end of Item2's Location minus the start of the order
        /// (Item3), or of the assessment (Item4) when there is no order, in minutes. Example: order
        /// Low 10:00 and location High 14:30 give 270. NaN and infinite values are dropped, so the
        /// list can be shorter than its input, while negative differences are kept.
        /// </summary>
        private List<float> MOBS(List<(EncounterRef, EncounterRef, EncounterRef, AssessmentPerformedRef)> encounterTuple)
        {
            if (encounterTuple == null || encounterTuple.Count <= 0)
                return new List<float>();
            
            return encounterTuple.Select(enct =>
                {
                    var elm = enct.Item2.Location;
                    // A missing location end yields NaN, which the filter below skips.
                    if (!elm.EffectiveTime.High.HasValue)
                        return float.NaN;
                    var highEndTime = elm.EffectiveTime.High.HasValue ? elm.EffectiveTime.High.Value : DateTime.MinValue;
                
                    // The order start takes precedence; stored tuples always have a non-null Item3
                    // or Item4.
                    DateTime effectiveTimeLow = enct.Item3 != null 
                    ? enct.Item3.EffectiveTime.Low 
                    : enct.Item4.EffectiveTime.Low;

                    // TotalMinutes keeps fractional minutes before the conversion to float.
                    return (float)(highEndTime - effectiveTimeLow).TotalMinutes;
                })
                .Where(x => !float.IsNaN(x) && !float.IsNegativeInfinity(x) && !float.IsPositiveInfinity(x))
                .ToList();;
        }
    }
}
