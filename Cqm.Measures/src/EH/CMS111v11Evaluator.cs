/*
 * Evaluates an episode-based continuous-variable measure: each qualifying inpatient encounter is
 * paired with the emergency department visit before it and with the decision-to-admit order or
 * emergency department evaluation made during that visit. The minutes from that decision to the
 * departure from the visit's location become the observations. PatientPopulation builds the tuple
 * list and stores it in result.Tuples under string keys, together with one list per stratum split
 * on the inpatient principal diagnosis. MeasurePopulationExclusion and MeasureObservation read the
 * same keys. Exclusion removes tuples from the stored lists in place, so observations computed
 * after it cover only the remaining episodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Declares the measure as episode-based and continuous-variable with a median observation
    /// operator, and registers the single population logic below.
    /// </summary>
    public class CMS111v11Evaluator : MeasureEvaluator
    {
        public CMS111v11Evaluator() : base()
        {
            MeasureId = "CMS111v11";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.ContinuousVariable;
            Operator = MeasureObservationOp.Median;

            AddLogic(new CMS111v11Population1Evaluator());
        }
    }

    public class CMS111v11Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value set identifiers: every code test below is a ValueSets.Contains check against one
        /// of these, so changing an identifier changes which records qualify.
        /// </summary>
        const string DiagnosisActive_PsychiatricMentalHealthPatient = "2.16.840.1.113883.3.117.1.7.1.299";
        const string EncounterOrder_DecisiontoAdmittoHospitalInpatient = "2.16.840.1.113883.3.117.1.7.1.295";
        const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
        const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        const string HospitalSettings = "2.16.840.1.113762.1.4.1111.126";
        const string AssessmentPerformed_EmergencyDepartmentEvaluation = "2.16.840.1.113762.1.4.1111.163";
        const string AdmitInpatient = "2.16.840.1.113762.1.4.1111.164";

        const string Stratum1 = "Stratum 1";
        const string Stratum2 = "Stratum 2";

        /// <summary>
        /// Key of the full tuple list in result.Tuples; each stratum list uses the stratum name
        /// prepended to this text, and all three methods must build the keys the same way.
        /// </summary>
        const string OccurrenceAofEncounterPerformed_EncounterInpatient = "Occurrence A of Encounter, Performed: Encounter Inpatient";

        public CMS111v11Population1Evaluator()
        {
            Name = "Population1";
            // The stratum names registered here are also used as key prefixes and as the stratum
            // argument to the result setters.
            AddStratum(Stratum1);
            AddStratum(Stratum2);
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Candidates are inpatient encounters in the value set that end during the period and
            // pass LengthOfStay with 120. Each one maps either to a tuple (inpatient, ED visit,
            // decision order, ED evaluation) or to an all-null tuple, which the final filter
            // drops.
            var EncounterTuple = patient.EncountersPerformed
                .Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient)
                         && TemporalOps.EndsDuring(enc, period)
                         && LengthOfStayExtensions.LengthOfStay(enc, 120, TemporalBound.Low, true)
                 )
                .Select(encPerfInp =>
                {
                    // From the ED visits that pass the one-hour EndsBeforeStart test against the
                    // inpatient encounter, or that start together with it, this keeps the one with
                    // the latest start. OrderBy is stable, so among equal starts the last in
                    // record order wins; if none match, the result is null.
                    var encPerfEdv = patient.EncountersPerformed
                        .Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentVisit)
                                && (TemporalOps.EndsBeforeStart(enc, encPerfInp, TemporalUnit.Hour, TemporalBound.High, 1) || TemporalOps.StartsConcurrent(enc, encPerfInp))
                            )
                        .OrderBy(d => d.EffectiveTime.Low)
                        .LastOrDefault();

                    // A null visit, or one with no location, falls through to the all-null tuple.
                    // The location must itself carry the ED visit value set, and its end time
                    // later supplies the departure.
                    if (encPerfEdv?.Location != null && encPerfEdv.Location.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentVisit))
                    {
                        // Only the first matching order is kept; it must start during the ED visit
                        // and before the location's end, with abutting times not allowed.
                        var encOrderDtaa = patient.EncounterOrders
                           .FirstOrDefault(
                               encOrd => encOrd.ActivityCode.ValueSets.Contains(EncounterOrder_DecisiontoAdmittoHospitalInpatient)
                                       && TemporalOps.StartsDuring(encOrd, encPerfEdv)
                                       && TemporalOps.StartsBeforeEnd(encOrd, encPerfEdv.Location, TemporalUnit.Minute, TemporalBound.Low, 0, allowAbutting: false)
                           );

                        // The ED evaluation must meet the same timing rules as the order.
                        var assessPerfED = patient.AssessmentPerformed
                            .FirstOrDefault(
                               encOrd => encOrd.ActivityCode.ValueSets.Contains(AssessmentPerformed_EmergencyDepartmentEvaluation)
                                       && TemporalOps.StartsDuring(encOrd, encPerfEdv)
                                       && TemporalOps.StartsBeforeEnd(encOrd, encPerfEdv.Location, TemporalUnit.Minute, TemporalBound.Low, 0, allowAbutting: false)
                           );

                        // A decision order qualifies the episode on its own. The evaluation is
                        // still carried along, possibly null, and MOBS uses the order's start
                        // whenever one is present.
                        if (encOrderDtaa != null)
                        {
                            return (encPerfInp, encPerfEdv, encOrderDtaa, assessPerfED);
                        }

                        // Without an order, the episode qualifies only if the evaluation's result
                        // code is in the AdmitInpatient value set; Item3 is then null and MOBS
                        // uses the evaluation's start.
                        if (assessPerfED?.Result?.Code != null && assessPerfED.Result.Code.ValueSets.Contains(AdmitInpatient))
                        {
                            return (encPerfInp, encPerfEdv, encOrderDtaa, assessPerfED);
                        }
                    }

                    return (null as EncounterRef, null as EncounterRef, null as EncounterRef, null as AssessmentPerformedRef);
                })
                .Where(t => t.Item1 != null)
                .ToList()
                ;


            // When no episode qualifies, nothing is stored, so the later methods find no keys and
            // set nothing.
            if (EncounterTuple.Count > 0)
            {
                result.Tuples.Add(OccurrenceAofEncounterPerformed_EncounterInpatient, EncounterTuple);
                // The count is of episodes, not patients: one patient with two qualifying
                // inpatient stays adds 2.
                result.SetPatientPopulation((uint)EncounterTuple.Count);

                //Stratum 1
                var Stratum1Tuple = EncounterTuple
                    .Where(enct =>
                        enct.Item1.PrincipalDiagnosis == null
                        || !enct.Item1.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(DiagnosisActive_PsychiatricMentalHealthPatient)
                    )
                    .ToList();

                // Stratum 1 takes episodes whose principal diagnosis is absent or outside the
                // psychiatric value set, and Stratum 2 takes the rest, so each episode lands in
                // exactly one stratum. An empty stratum gets no key and no count.
                if (Stratum1Tuple.Count > 0)
                {
                    // ToList builds separate lists, so removing a tuple from one list during
                    // exclusion leaves the other lists unchanged.
                    result.Tuples.Add($"{Stratum1}{OccurrenceAofEncounterPerformed_EncounterInpatient}", Stratum1Tuple);
                    result.SetStratumIPOP(Stratum1, (uint)Stratum1Tuple.Count);
                }

                //Stratum 2
                var Stratum2Tuple = EncounterTuple
                    .Where(enct =>
                        enct.Item1.PrincipalDiagnosis != null
                        && enct.Item1.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(DiagnosisActive_PsychiatricMentalHealthPatient)
                    )
                    .ToList();

                if (Stratum2Tuple.Count > 0)
                {
                    result.Tuples.Add($"{Stratum2}{OccurrenceAofEncounterPerformed_EncounterInpatient}", Stratum2Tuple);
                    result.SetStratumIPOP(Stratum2, (uint)Stratum2Tuple.Count);
                }
            }
        }

        /// <summary>
        /// Runs MSRPOPLEX once for the whole population and once for each stratum list present,
        /// passing each count it removed to the matching setter.
        /// </summary>
        public override void MeasurePopulationExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (result.Tuples.ContainsKey(OccurrenceAofEncounterPerformed_EncounterInpatient))
            {
                // The stored object must be exactly this tuple list type; anything else makes the
                // cast throw InvalidCastException.
                var encounterTuple = (List<(EncounterRef, EncounterRef, EncounterRef, AssessmentPerformedRef)>)result.Tuples[OccurrenceAofEncounterPerformed_EncounterInpatient];
                result.SetMeasurePopulationExclusion(MSRPOPLEX(patient, encounterTuple));
            }

            if (result.Tuples.ContainsKey($"{Stratum1}{OccurrenceAofEncounterPerformed_EncounterInpatient}"))
            {
                var encounterTuple = (List<(EncounterRef, EncounterRef, EncounterRef, AssessmentPerformedRef)>)result.Tuples[$"{Stratum1}{OccurrenceAofEncounterPerformed_EncounterInpatient}"];
                result.SetStratumMSRPOPLEX(Stratum1, MSRPOPLEX(patient, encounterTuple));
            }

            if (result.Tuples.ContainsKey($"{Stratum2}{OccurrenceAofEncounterPerformed_EncounterInpatient}"))
            {
                var encounterTuple = (List<(EncounterRef, EncounterRef, EncounterRef, AssessmentPerformedRef)>)result.Tuples[$"{Stratum2}{OccurrenceAofEncounterPerformed_EncounterInpatient}"];
                result.SetStratumMSRPOPLEX(Stratum2, MSRPOPLEX(patient, encounterTuple));
            }
        }

        /// <summary>
        /// Excludes an episode when its ED visit has a participant with a code in the
        /// HospitalSettings value set; the timing test repeats the one used when the visit was
        /// picked. Matching tuples are removed from the passed list, which is the list stored in
        /// result.Tuples, and their number is returned. Null or empty input returns 0.
        /// </summary>
        uint MSRPOPLEX(PatientRoot patient, List<(EncounterRef, EncounterRef, EncounterRef, AssessmentPerformedRef)> encounterTuple)
        {
            if (encounterTuple != null && encounterTuple.Count > 0)
            {
                var MSRPOPLEXTuples = encounterTuple
                    .Where(enct =>
                        enct.Item2.Participants != null
                        && enct.Item2.Participants.Any(trans =>
                            trans.ActivityCode != null
                            && trans.ActivityCode.ValueSets.Contains(HospitalSettings)
                            && (TemporalOps.EndsBeforeStart(enct.Item2, enct.Item1, TemporalUnit.Hour, TemporalBound.High, 1) || TemporalOps.StartsConcurrent(enct.Item2, enct.Item1))
                        )
                    ).ToList();

                //Remove from population
                if (MSRPOPLEXTuples.Count > 0)
                {
                    foreach (var encT in MSRPOPLEXTuples)
                    {
                        // List.Remove compares value tuples component by component and removes the
                        // first equal entry each time, so duplicate tuples are removed once per
                        // match.
                        encounterTuple.Remove(encT);
                    }
                }

                return (uint)MSRPOPLEXTuples.Count;
            }

            return 0;
        }

        /// <summary>
        /// Observations come from the stored lists; if exclusion has already run, those lists no
        /// longer hold the excluded episodes.
        /// </summary>
        public override void MeasureObservation(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (result.Tuples.ContainsKey(OccurrenceAofEncounterPerformed_EncounterInpatient))
            {
                var encounterTuple = (List<(EncounterRef, EncounterRef, EncounterRef, AssessmentPerformedRef)>)result.Tuples[OccurrenceAofEncounterPerformed_EncounterInpatient];
                result.SetMeasureObservationResult(MOBS(encounterTuple));
            }

            if (result.Tuples.ContainsKey($"{Stratum1}{OccurrenceAofEncounterPerformed_EncounterInpatient}"))
            {
                var encounterTuple = (List<(EncounterRef, EncounterRef, EncounterRef, AssessmentPerformedRef)>)result.Tuples[$"{Stratum1}{OccurrenceAofEncounterPerformed_EncounterInpatient}"];
                result.SetMeasureObservationStratumResult(Stratum1, MOBS(encounterTuple));
            }

            if (result.Tuples.ContainsKey($"{Stratum2}{OccurrenceAofEncounterPerformed_EncounterInpatient}"))
            {
                var encounterTuple = (List<(EncounterRef, EncounterRef, EncounterRef, AssessmentPerformedRef)>)result.Tuples[$"{Stratum2}{OccurrenceAofEncounterPerformed_EncounterInpatient}"];
                result.SetMeasureObservationStratumResult(Stratum2, MOBS(encounterTuple));
            }
        }

        /// <summary>
        /// Returns whole minutes from the decision order's start, or the evaluation's start when
        /// there is no order, to the location's end. Example: an order at 09:15 and departure at
        /// 13:45 give 270. Episodes without a departure are dropped, so the list can be shorter
        /// than the population count.
        /// </summary>
        List<float> MOBS(List<(EncounterRef, EncounterRef, EncounterRef, AssessmentPerformedRef)> encounterTuple)
        {
            if (encounterTuple != null && encounterTuple.Count > 0)
            {
                var timeSpans = encounterTuple
                    .Select(enct =>
                    {
                        // The location is non-null here because PatientPopulation only keeps ED
                        // visits that have one.
                        var location = enct.Item2.Location;
                        if (!location.EffectiveTime.High.HasValue)
                            return float.NaN;
                        var departure = location.EffectiveTime.High.HasValue ? location.EffectiveTime.High.Value : DateTime.MinValue;
                        // When Item3 is null, the tuple qualified through the evaluation branch,
                        // so Item4 is non-null.
                        var start = enct.Item3 != null ? enct.Item3.EffectiveTime.Low : enct.Item4.EffectiveTime.Low;
                        // Whole minutes, truncated toward zero: an evaluation at 10:00 and
                        // departure at 14:59:30 give 299.9 minutes, reported as 299. A missing
                        // departure time gives NaN above, which the filter below drops.
                        return (float)Math.Truncate((departure - start).TotalMinutes);
                    })
                    .Where(x => !(float.IsNaN(x) || float.IsNegativeInfinity(x) || float.IsPositiveInfinity(x)))
                    .ToList()
                    ;

                return timeSpans;
            }

            return new List<float>();
        }
    }
}
