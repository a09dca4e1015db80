/*
 * Evaluates one population of an inpatient glycemic measure for a single patient from their
 * encounters, diagnoses, medications and glucose lab results. PatientPopulation picks qualifying
 * inpatient encounters and stores them in result.Encounters under a shared key, which
 * DenominatorExclusion and Numerator later read, so PatientPopulation has to run first. Numerator
 * sees whatever remains in that list, so encounters removed as exclusions are left out of it. For
 * each encounter, the hospitalization-with-observation period is capped at ten days and cut into
 * numbered 24-hour days, and each day is classified from its glucose results. Denominator
 * observations count eligible days per encounter, and numerator observations count the days
 * flagged as hyperglycemic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS871v2Population1Evaluator : LogicEvaluator


    {
        /// <summary>
        /// These value-set identifiers are matched against each activity's ActivityCode.ValueSets
        /// to classify encounters, diagnoses, medications and labs.
        /// </summary>
        const string Diagnosis_Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";
        const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
        const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
        const string LaboratoryTestPerformed_GlucoseLabTestMassPerVolume = "2.16.840.1.113762.1.4.1248.34";
        const string MedicationAdministered_HypoglycemicsTreatmentMedications = "2.16.840.1.113762.1.4.1196.394";
        /// <summary>
        /// Key under which the qualifying encounters are shared between PatientPopulation,
        /// DenominatorExclusion and the day classification.
        /// </summary>
        const string EncounterWithHospitalizationPeriod = "Encounter With Hospitalization Period";
        const string NumeratorEncounterWithHospitalizationPeriod = "Numerator Encounter With Hospitalization Period";
        public CMS871v2Population1Evaluator()
        {
            Name = "Population1";
        }

        /// <summary>
        /// Keeps inpatient encounters that end during the measurement period and pass the 18-year
        /// birth check against their hospitalization-with-observation period. Each encounter is
        /// paired with that period so the later checks reuse it. It must then have a diabetes
        /// diagnosis tested by StartsBeforeEnd against the period's low bound with no offset, or a
        /// hypoglycemic medication starting within the period, or a glucose lab within it whose
        /// non-string result is at least 200.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // ( [Encounter, Performed: "Encounter Inpatient"] EncPerfInp)
            IEnumerable<EncounterRef> encounters =
                    patient.EncountersPerformed
                    .Where(enc => enc.EndsDuring(period) &&
                                  enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient) &&
                                  patient.Birth.StartsBeforeEnd(patient.HospitalizationWithObservation(enc), TemporalUnit.Year, TemporalBound.Low, 18, true))
                    .Select(encPerfInp => new { encPerfInp = encPerfInp, encHospitalization = patient.HospitalizationWithObservation(encPerfInp) })
                    .Where(enc =>
                    //   and EncPerfInp.diagnoses Diagnosis
                           patient.Diagnosis.Any(pa =>
                                pa.ActivityCode.ValueSets.Contains(Diagnosis_Diabetes) &&
                                pa.StartsBeforeEnd(enc.encHospitalization, TemporalUnit.Minute, TemporalBound.Low, 0, false)) ||
                           patient.MedicationsAdministered.Any(pa =>
                                pa.ActivityCode.ValueSets.Contains(MedicationAdministered_HypoglycemicsTreatmentMedications) &&
                                pa.StartsDuring(enc.encHospitalization)) ||
                
                           patient.LaboratoryTestPerformed.Any(pa =>
                                pa.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume) &&
                                pa.During(enc.encHospitalization) && pa.Result != null && !pa.Result.IsTypeST && pa.Result.Value.ToDouble() >= 200)
                                )
                    .Select(enc => enc.encPerfInp);

            // The query is lazy, so it is evaluated again for the count, the stored list and the
            // population count; nothing is added when no encounter qualifies.
            if (encounters.Count() > 0)
            {
                result.Encounters.Add(EncounterWithHospitalizationPeriod, encounters.ToList());
                // The population count is the number of qualifying encounters, so two qualifying
                // stays give 2.
                result.SetPatientPopulation((uint)encounters.Count());
            }

        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Reads the list PatientPopulation stored, so this depends on that entry being
            // present.
            List<EncounterRef> encPerfInp = result.Encounters[EncounterWithHospitalizationPeriod];
            // An encounter is excluded when the earliest glucose lab in the window from one hour
            // before to six hours after its hospitalization start has a non-string result of at
            // least 1000. For example, a stay starting at 10:00 uses labs from 09:00 to 16:00; a
            // first reading of 1100 at 09:30 excludes it even if later readings are lower. The Any
            // test keeps First from running on an empty window.
            IEnumerable<EncounterRef> denex =
                encPerfInp.Where(enc =>
                    patient.LaboratoryTestPerformed.Where(pa =>
                        pa.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume) &&
                        pa.During(new EventRef() {EffectiveTime = new DateRangeRef { Low = patient.HospitalizationWithObservation(enc).EffectiveTime.Low.AddHours(-1),
                              High = patient.HospitalizationWithObservation(enc).EffectiveTime.Low.AddHours(6)}})).Any() &&
                    patient.LaboratoryTestPerformed.Where(pa =>
                        pa.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume) &&
                        pa.During(new EventRef() {EffectiveTime = new DateRangeRef { Low = patient.HospitalizationWithObservation(enc).EffectiveTime.Low.AddHours(-1),
                              High = patient.HospitalizationWithObservation(enc).EffectiveTime.Low.AddHours(6) }}))
                            .OrderBy(o => o.EffectiveTime.Low)
                            .First() is ResultActivityRef activityResult &&
                    activityResult.Result != null &&
                    !activityResult.Result.IsTypeST &&
                    activityResult.Result.Value.ToDouble() >= 1000
                );

            if (denex.Count() > 0)
            {
                // The exclusion count is the number of excluded encounters.
                result.SetDenominatorExclusion((uint)denex.Count());
                // Removal matches on SourceId, so any stored encounter sharing a SourceId with an
                // excluded one is removed too.
                result.Encounters[EncounterWithHospitalizationPeriod].RemoveAll(enc => denex.Any(d => d.SourceId == enc.SourceId));
                // Excluded stays are dropped before the denominator observations below are
                // recorded.
            }

            /* define "Patient Days in Hospital With HyperGlycemic Events":
  for encPerfInp in "Encounter With Hospitalization Period" return
  ({encPerfInp, HospitalWithObservation(encPerfInp)})*/
            var daysWithHyperglycemicEvents = DaysWithHyperglycemicEvents(patient, result);

            // In the following expression, s.Item3 is the "Patient Days in Hospital With HyperGlycemic Events"
            if (daysWithHyperglycemicEvents.Any(enc => enc.Item3.Count() >= 0))
            {
                // For each remaining encounter, counts the days numbered above 1 and caps the
                // result at 9. A stay cut into days 1 to 10 gives 9, and one cut into days 1 to 4
                // gives 3. Day 1 is left out because the day classification never flags it.
                var medianEncounter = daysWithHyperglycemicEvents.Select(s => s.Item3.Count(d => d.Item1 > 1) > 9 ? 9 : s.Item3.Count(d => d.Item1 > 1));
                // Produces one float observation per encounter, in list order.
                result.SetMeasureDenomObservationResult(medianEncounter.ToList().Select(f => (float) f).ToList());
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Recomputes the day classification from the stored encounters and keeps those with at
            // least one flagged day.
            var numerEncPerfInp = DaysWithHyperglycemicEvents(patient, result)
                .Where(df => df.Item3.Any(e => e.Item3));

            if (numerEncPerfInp.Count() > 0)
            {
                // Each observation is the number of flagged days in one encounter, so flagged days
                // 3 and 5 give 2. The numerator count is the number of such encounters.
                result.SetMeasureNumerObservationResult(numerEncPerfInp.Select(s => (float) s.Item3.Count(e => e.Item3)).ToList());
                result.SetNumerator((uint)numerEncPerfInp.Count());
            }
        }


        // (Item1 = encounter, Item2 = hospitalization period, Item3 = days with hyperglycemic events)
        private IEnumerable<(EncounterRef encPerfInp, EventRef hospPeriod, IEnumerable<(double, EventRef, bool)> daysWithGlucoseResults)>
            DaysWithHyperglycemicEvents(PatientRoot patient, LogicResult result)
        {
            /*  define "Patient Days in Hospital With HyperGlycemic Events":
                for encPerfInp in "Encounter With Hospitalization Period" return
                ({encPerfInp, HospitalWithObservation(encPerfInp)})*/

            var daysWithGlucoseResultsTuple = result.Encounters[EncounterWithHospitalizationPeriod].Select(encPerfInp =>
            {
                // The period is computed once per encounter here and carried through the tuple.
                EventRef hospitalizationWithObservation = patient.HospitalizationWithObservation(encPerfInp);
                // Capping limits classification to at most ten days; an open-ended period also
                // becomes exactly ten days.
                EventRef hospitalizationMax10 = HospitalDaysMax10(hospitalizationWithObservation);
                IEnumerable<(double day, EventRef)> daysInPeriod = DaysInPeriod(hospitalizationMax10);

                return (encPerfInp, hospitalizationWithObservation, hospitalizationMax10, daysInPeriod);
            })
            .Select(encPerfInp =>
            {
                /* Item1 double is the day number within the hospitalization (e.g. 1..10)
                   Item2 EventRef is the interval of that day
                   Item3 is the day with severeHyperglycemicEvents businessCharacteristic
                   Item4 is the day with hyperglycemicEvents businessCharacteristic
                   Item5 is the day with NoGlucoseResults businessCharacteristic */
                IList<(double day, EventRef, bool severeHyperglycemicEvents, bool hyperglycemicEvents, bool NoGlucoseResults)> daysWithGlucoseResults =
                    new List<(double day, EventRef, bool severeHyperglycemicEvents, bool hyperglycemicEvents, bool NoGlucoseResults)>();
                // Item4 of the first tuple holds the numbered days, and each day is classified
                // independently from the glucose labs that fall within it.
                foreach (var rday in encPerfInp.Item4)
                {
                    /* severeResultLabs needed to filter out of hyperglycemicEvents */
                    List<ResultActivityRef> severeResultLabs = patient.LaboratoryTestPerformed.Where(pa =>
                        pa.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume) &&
                        pa.During(rday.Item2) &&
                        pa.Result != null && !pa.Result.IsTypeST && pa.Result.Value.ToDouble() > 300).ToList();

                    bool severeHyperglycemicEvents = severeResultLabs.Any();
                    // Only labs not already in the severe list count here. Readings of 250 and 350
                    // set both flags, while a single 350 sets only the severe flag.
                    bool hyperglycemicEvents = patient.LaboratoryTestPerformed.Any(pa =>
                        !severeResultLabs.Contains(pa) &&
                        pa.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume) &&
                        pa.During(rday.Item2) &&
                        pa.Result != null && !pa.Result.IsTypeST && pa.Result.Value.ToDouble() >= 200);
                    // True when no glucose lab falls in the day at all, including labs with a
                    // missing or string result.
                    bool noGlucoseResults = !patient.LaboratoryTestPerformed.Any(pa =>
                        pa.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume) &&
                        pa.During(rday.Item2));
                    // Days are added in day-number order, so list index i holds day i+1, which the
                    // final stage relies on.
                    daysWithGlucoseResults.Add((rday.Item1, rday.Item2, severeHyperglycemicEvents, hyperglycemicEvents, noGlucoseResults));
                }
                // The period passed on is hospitalizationMax10, the capped one, which becomes
                // Item2 of the result.
                return (encPerfInp.Item1, encPerfInp.Item3, daysWithGlucoseResults);
            });

            // Day 1 is never flagged. A later day is flagged if it had a severe result, or, from
            // day 3 on, if it had no glucose results and both of the two preceding days were
            // hyperglycemic.
            return daysWithGlucoseResultsTuple.Select(enc =>
            {
                var daysWithGlucoseResults = enc.Item3.Select(s =>
                {
                    var s1 = (s.Item1, s.Item2, false);
                    if (s.Item1 > 1)
                    {
                        // Index day-2 is the previous day and index day-3 the one before it. Day 4
                        // with no labs is flagged when days 3 and 2 each had a non-severe result
                        // of 200 or more. The day > 2 test keeps index day-3 from going negative.
                        s1 = (s.Item1, s.Item2, s.Item3 || (s.Item1 > 2 && s.Item5 && enc.Item3[(int)s.Item1 - 2].Item4 && enc.Item3[(int)s.Item1 - 3].Item4));
                    }
                    return s1;
                });

                // Each stage is a lazy Select, so the lab scans run again every time a caller
                // enumerates the result.
                return (enc.Item1, enc.Item2, daysWithGlucoseResults);
            });
        }

        //define function "IntervalToDayNumbers"( eventRef EventRef ):
        //   duration in days of eventRef.EffectiveTime
        double IntervalToDayNumbers(EventRef eventRef)
        {
            // Returns fractional days, such as 3.5 for 84 hours. A null event, null range or
            // missing High gives 0, so DaysInPeriod yields no days.
            if(eventRef != null && eventRef.EffectiveTime != null)
                if (eventRef.EffectiveTime.High.HasValue)
                    return (eventRef.EffectiveTime.High.Value - eventRef.EffectiveTime.Low).TotalDays;

            return 0;
        }

        //define function "HospitalDaysMax10"( eventRef EventRef):
        // limits eventRef.EffectiveTime to at most 10 days after its start
        EventRef HospitalDaysMax10(EventRef eventRef)
        {
            // Returns a new EventRef that keeps Comment and sets High to ten days after Low when
            // High is missing or later than that. Otherwise, or for null input, it returns the
            // same instance. A 14-day stay becomes 10 days, and a 6-day stay comes back unchanged.
            if (eventRef != null && eventRef.EffectiveTime != null)
            {
                var lowPlus10 = eventRef.EffectiveTime.Low.AddDays(10);
                if (!eventRef.EffectiveTime.High.HasValue || lowPlus10 < eventRef.EffectiveTime.High.Value)
                    return new EventRef() { Comment = eventRef.Comment, EffectiveTime = new DateRangeRef() { Low = eventRef.EffectiveTime.Low, High = lowPlus10 } };
            }
            return eventRef;
        }

        //define function "DaysInPeriod"( eventRef EventRef ):
        //  intervals Between( start of eventRef, end of eventRef ) as List<EventRef>
        //  let eventRefDays: range( 1, DurationInDays( eventRef ) ) return
        IEnumerable<(double, EventRef)> DaysInPeriod(EventRef eventRef)
        {
            List<(double, EventRef)> DP = new List<(double, EventRef)>();
            double numDays = IntervalToDayNumbers(eventRef);
            // The int index is compared with a fractional day count, so only whole days are
            // produced. A 3.5-day period gives days 1 to 3, one under 24 hours gives none, and a
            // capped ten-day period gives days 1 to 10.
            for (int index = 1; index <= numDays; index++)
            {
                // Each day starts 24*(index-1) hours after the period start, so days follow the
                // admission time rather than calendar midnight.
                var dayHigh = eventRef.EffectiveTime.Low.AddHours(24 * (index - 1));
                // When at least 24 hours remain, a day ends one second before the next day's
                // start. A start at 08:00 makes day 2 run from 08:00 the next morning to 07:59:59
                // the day after.
                var lowPlusIndex = eventRef.EffectiveTime.High.HasValue && (eventRef.EffectiveTime.High.Value - dayHigh).TotalHours < 24 ? dayHigh.AddMinutes(-1) : eventRef.EffectiveTime.Low.AddHours(24 * (index)).AddSeconds(-1);
                EventRef ER = new EventRef() { Comment = eventRef.Comment, EffectiveTime = new DateRangeRef() { Low = dayHigh, High = lowPlusIndex } };
                // Day numbers start at 1.
                DP.Add(((double)index, ER));
            }
            return DP;
        }

    }
}
