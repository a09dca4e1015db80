/*
 * Works out, for one patient, which inpatient encounters qualify and how many days of each stay
 * had high glucose results. PatientPopulation stores the qualifying encounters in the LogicResult
 * under a string key. DenominatorExclusion and Numerator read that list back, so PatientPopulation
 * must run first. DenominatorExclusion removes encounters whose first glucose test near admission
 * is 1000 or more, then records a day count for each remaining encounter. Numerator records how
 * many flagged days each encounter has. Both rely on DaysWithHyperglycemicEvents, which caps each
 * stay at 10 days, cuts it into 24-hour slices and flags each slice from the glucose results in
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Measures.Utils;
using Cqm.Models.Qrda;
namespace Cqm.Measures.EH
{
    /// <summary>
    /// Registered under the name "Population1". The four overrides share state only through the
    /// LogicResult they are given.
    /// </summary>
    public class CMS871v3Population1Evaluator : LogicEvaluator
    {
        public CMS871v3Population1Evaluator()
        {
            Name = "Population1";
        }
        
        /// <summary>
        /// Value-set identifiers, matched against each record's ActivityCode.ValueSets.
        /// </summary>
        private const string Diagnosis_Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";
        private const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
        private const string LaboratoryTestPerformed_GlucoseLabTestMassPerVolume = "2.16.840.1.113762.1.4.1248.34";
        private const string MedicationAdministered_HypoglycemicsTreatmentMedications = "2.16.840.1.113762.1.4.1196.394";
        /// <summary>
        /// Dictionary keys for result.Encounters. Only the first one is read or written below.
        /// </summary>
        private const string EncounterWithHospitalizationPeriod = "Encounter With Hospitalization Period";
        private const string NumeratorEncounterWithHospitalizationPeriod = "Numerator Encounter With Hospitalization Period";
        
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
        // An encounter qualifies when it is inpatient, ends during the measurement period and
        // passes the 18-year StartsBeforeEnd check against its hospitalization period. It also
        // needs at least one of three things: a diabetes diagnosis (checked with StartsBeforeEnd
        // at zero minutes against that period), a hypoglycemic medication starting during it, or a
        // non-string glucose result of 200 or more during it.
        var EncounterWithHospitalizationPeriodResult = 
                   from enc in patient.EncountersPerformed
                     where TemporalOps.EndsDuring(enc, period)
                       && enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient)
                       && TemporalOps.StartsBeforeEnd(patient.Birth, patient.HospitalizationWithObservation(enc), TemporalUnit.Year, TemporalBound.Low, 18, true)
                     let encPerfInp = enc
                     let HospitalizationPeriodLet = patient.HospitalizationWithObservation(enc)
                     where patient.Diagnosis.Any( pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_Diabetes)
                       && TemporalOps.StartsBeforeEnd(pa,HospitalizationPeriodLet,TemporalUnit.Minute,TemporalBound.Low,0,false))
                       || patient.MedicationsAdministered.Any(pa => pa.ActivityCode.ValueSets.Contains(MedicationAdministered_HypoglycemicsTreatmentMedications)
                  && TemporalOps.StartsDuring(pa,HospitalizationPeriodLet))
                       || patient.LaboratoryTestPerformed.Any( pa => pa.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume)
                  && TemporalOps.During(pa,HospitalizationPeriodLet) && pa.Result != null && !pa.Result.IsTypeST && pa.Result.Value.ToDouble() >= 200)
                     select new { encPerfInp, HospitalizationPeriodLet }
                     into enc
                     select enc.encPerfInp;
        // The query is lazy, so each Count() and ToList() below runs it again over the patient's
        // records.
        if (EncounterWithHospitalizationPeriodResult.Count() > 0)
        {
        result.Encounters.Add(EncounterWithHospitalizationPeriod, EncounterWithHospitalizationPeriodResult.ToList());
        // The population is the number of qualifying encounters, not 1 per patient. Two qualifying
        // stays give 2.
        result.SetPatientPopulation((uint)EncounterWithHospitalizationPeriodResult.Count());
        }
        }
        
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
        // This is the list PatientPopulation stored. RemoveAll below changes that same list, so
        // Numerator later sees only the encounters that were not excluded.
        List<EncounterRef> EncounterWithHospitalizationPeriodList = result.Encounters[EncounterWithHospitalizationPeriod];
        // Only glucose tests in a window from 1 hour before to 6 hours after the hospitalization
        // start are considered. The earliest of them by start time decides the exclusion. Example:
        // a 980 at admission followed by a 1200 an hour later does not exclude, because 980 comes
        // first.
        var Severity_Exclusions = from enc in EncounterWithHospitalizationPeriodList
                let HospitalizationStart = patient.HospitalizationWithObservation(enc).EffectiveTime.Low
                let SevereResultLabs = patient.LaboratoryTestPerformed
                    .Where(
                        pa => pa.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume) 
                         && TemporalOps.During(pa, new EventRef() {
                             EffectiveTime = new DateRangeRef() {
                                 Low = HospitalizationStart.AddHours(-1), 
                                 High = HospitalizationStart.AddHours(6) 
                             }
                         }))
                let FirstResultLab = SevereResultLabs
                    .OrderBy(o => (o.EffectiveTime.Low))
                    .FirstOrDefault()
                where FirstResultLab != null 
                && FirstResultLab.Result != null 
                && !FirstResultLab.Result.IsTypeST
                && FirstResultLab.Result.Value.ToDouble() >= 1000
                select new { enc };
        if (Severity_Exclusions.Count() > 0)
        {
        // The exclusion count is per encounter. The excluded encounters are then matched for
        // removal by SourceId.
        result.SetDenominatorExclusion((uint)Severity_Exclusions.Count());
        //Remove all the encounters in the denominator exclusion population
        result.Encounters[EncounterWithHospitalizationPeriod]
        .RemoveAll(enc => Severity_Exclusions.Any(d => d.enc.SourceId == enc.SourceId));
        }
        {
        // This runs whether or not anything was excluded. It covers only the encounters left in
        // the list.
        var DaysWithHyperglycemicEvents_result = DaysWithHyperglycemicEvents(patient, result);
        // The condition holds whenever at least one encounter remains.
        if (DaysWithHyperglycemicEvents_result.Any(e => e.Item3.Count() >= 0))
        {
            // Each encounter's count of days from day 2 on is capped at 9 for the denominator
            // observation. Example: a ten-day stay reports 9, a four-day stay 3.
            var Unique_Exclusion_Counts = DaysWithHyperglycemicEvents_result.Select(s => s.Item3.Count(d => d.Item1 > 1) > 9 ? 9f : s.Item3.Count(d => d.Item1 > 1));
            result.SetMeasureDenomObservationResult( Unique_Exclusion_Counts.ToList());
        }
        }
        }
        
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Keeps only encounters that have at least one flagged day.
            var DaysWithHyperglycemicEvents_result = DaysWithHyperglycemicEvents(patient, result).Where(e => e.Item3.Any(e => e.Item3));
        if (DaysWithHyperglycemicEvents_result.Count() > 0)
        {
            // Each encounter's observation is its number of flagged days. Example: days 2 and 5
            // flagged gives 2.
            var Head_Period_Counts = DaysWithHyperglycemicEvents_result.Select(s => (float)s.Item3.Count(e=>e.Item3));
            result.SetMeasureNumerObservationResult(Head_Period_Counts.ToList());
            // The numerator counts encounters, the same way the population does.
            result.SetNumerator((uint)DaysWithHyperglycemicEvents_result.Count());
        }
        }
        
        /// <summary>
        /// Returns, for each listed encounter, the encounter itself, its hospitalization period
        /// capped at 10 days, and a (day number, day slice, flag) entry for each whole day.
        /// </summary>
        private IEnumerable<(EncounterRef, EventRef, IEnumerable<(double, EventRef, bool)>)> DaysWithHyperglycemicEvents(PatientRoot patient, LogicResult result)
        {
        var daysInEncounter = from encPerfInp in result.Encounters[EncounterWithHospitalizationPeriod]
                              let HospitalizationPeriodLet = patient.HospitalizationWithObservation(encPerfInp)
                              let HospitalizationPeriodLetMax10 = HospitalDaysMax10(HospitalizationPeriodLet)
                              let Days =  DaysInPeriod(HospitalizationPeriodLetMax10)
                              select new { encPerfInp, HospitalizationPeriodLet, HospitalizationPeriodLetMax10, Days };
        // For each day slice, three facts are gathered. The first is whether any glucose result
        // during the slice is above 300. The second is whether some other glucose result in the
        // slice is 200 or more; since results above 300 are left out, this means a value from 200
        // to 300. The third is whether the slice has no glucose test at all.
        var daysWithGlucoseResultsTuple =from encPerfInp in daysInEncounter
        let DaysWithGlucoseResultsQuery = from rday in encPerfInp.Days
                                          let severeResultLabs = patient.LaboratoryTestPerformed
                                                .Where(
                                                    pa => pa.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume)
                                                    && TemporalOps.During(pa, rday.Item2)
                                                    && pa.Result != null && !pa.Result.IsTypeST && pa.Result.Value.ToDouble() > 300).ToList()
                                          let hasSevereResultLabs = severeResultLabs.Any()
                                          let has200to300 = patient.LaboratoryTestPerformed.Any(
                                                    pa => !severeResultLabs.Contains(pa)
                                                    && pa.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume)
                                                    && TemporalOps.During(pa, rday.Item2)
                                                    && pa.Result != null && !pa.Result.IsTypeST && pa.Result.Value.ToDouble() >= 200)
                                          let md = !patient.LaboratoryTestPerformed
                                                .Any(
                                                    pa => pa.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume)
                                                    && TemporalOps.During(pa, rday.Item2))
                                          select new { rday, hasSevereResultLabs, has200to300, md }
        let DaysWithGlucoseResults = (from dr in DaysWithGlucoseResultsQuery
                                      select (dr.rday.Item1, dr.rday.Item2, dr.hasSevereResultLabs, dr.has200to300, dr.md)).ToList()
        select (encPerfInp.encPerfInp, encPerfInp.HospitalizationPeriodLetMax10, DaysWithGlucoseResults);
        // Day 1 is never flagged. A later day is flagged if it has a result above 300. From day 3
        // on, a day with no glucose test is also flagged when both of the two days before it had a
        // result from 200 to 300.
        return from enc in daysWithGlucoseResultsTuple
                select(
                    enc.encPerfInp,
                    enc.Item2,
                    enc.DaysWithGlucoseResults.Select(s =>
                        {
                            // Day d sits at index d-1 in the list. So index d-2 is the day before
                            // and d-3 is two days before. Example: day 4 with no test, after a 250
                            // on day 3 and a 220 on day 2, is flagged.
                            var unique = (s.Item1, s.Item2, false);
                            if(s.Item1 > 1)
                            {
                                bool exclusion = false;
                                if(s.Item1 > 2)
                                    exclusion =  s.Item5 && enc.DaysWithGlucoseResults[(int)s.Item1 - 2].Item4 && enc.DaysWithGlucoseResults[(int)s.Item1 - 3].Item4;

                               unique = (s.Item1, s.Item2, s.Item3 || exclusion);
                            }
                            return unique;
                        }
                        )
                );
        }
        
                  
        
        /// <summary>
        /// Returns the length from Low to High in fractional days, for example 3.5 for 84 hours. It
        /// returns 0 when the event, its time or its High is missing.
        /// </summary>
        private double IntervalToDayNumbers(EventRef eventRef)
        {
            if (eventRef != null && eventRef.EffectiveTime != null && eventRef.EffectiveTime.High.HasValue) 
            {
                return (eventRef.EffectiveTime.High.Value - eventRef.EffectiveTime.Low).TotalDays;
            }
            return 0;
        }

        /// <summary>
        /// A stay with no High, or one ending more than 10 days after Low, is replaced by a copy
        /// ending exactly at Low plus 10 days. Example: a 14-day stay becomes 10 days. Shorter
        /// stays come back as the same instance.
        /// </summary>
        private EventRef HospitalDaysMax10(EventRef eventRef)
        {
            if (eventRef != null && eventRef.EffectiveTime != null) 
            {
                DateTime sufficientHospitalizationDays = eventRef.EffectiveTime.Low.AddDays(10);
                if (!eventRef.EffectiveTime.High.HasValue || sufficientHospitalizationDays < eventRef.EffectiveTime.High.Value )
                {
                    return new EventRef() {
                        Comment = eventRef.Comment,
                        EffectiveTime = new DateRangeRef() {
                            Low = eventRef.EffectiveTime.Low,
                            High = sufficientHospitalizationDays
                        }
                    };
                }
            } 
            return eventRef;
        }

        /// <summary>
        /// Builds one slice per whole day of the period. A fractional remainder is dropped, because
        /// the loop runs only while d ≤ numDays. Example: 3.5 days gives slices 1 to 3, and a stay
        /// under 24 hours gives none.
        /// </summary>
        private IEnumerable<(double, EventRef)> DaysInPeriod(EventRef eventRef) 
        {
            var tempDaysIntters = new List<(double, EventRef)>();
            var numDays = IntervalToDayNumbers(eventRef);
            for (int d = 1 ; d <= numDays ; d++)
            {
                // Slice d starts at Low plus 24·(d−1) hours. It otherwise ends one second before
                // the next slice starts. Example: with Low at 08:00, slice 1 runs from 08:00 to
                // 07:59:59 the next day.
                DateTime day_from = eventRef.EffectiveTime.Low.AddHours(24 * (d - 1)),
                day_to = ((eventRef.EffectiveTime.High.HasValue && ((eventRef.EffectiveTime.High.Value - day_from).TotalHours < 24)) ? day_from.AddMinutes(-1) : eventRef.EffectiveTime.Low.AddHours(24*d).AddSeconds(-1));
                var fnResult = new EventRef() {
                    Comment = eventRef.Comment,
                    EffectiveTime = new DateRangeRef() {
                        Low = day_from,
                        High = day_to
                    }
                };
                // The int day number is stored as a double in the tuple. Later code compares it
                // and casts it back to an index.
                tempDaysIntters.Add((d, fnResult));
            }
            return tempDaysIntters;
        }
    }
}
