/*
 * Evaluates one patient's adult inpatient encounters for days with hyperglycemic events.
 * PatientPopulation builds a fresh CMS871v4Query and keeps inpatient encounters that end in the
 * measurement period, for patients 18 or older at the encounter start, that also have a diabetes
 * diagnosis, a hypoglycemic medication or a glucose result of at least 200. DenominatorExclusion
 * then removes encounters with a very high early glucose, comfort measures or a hospice discharge,
 * and reports the number of eligible days. Numerator reports encounters with event days and the
 * number of those days. The Query field and its lazy caches are shared across these calls, so
 * PatientPopulation must run first for each patient.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH;

public class CMS871v4Population1Evaluator : LogicEvaluator
{
    public CMS871v4Population1Evaluator()
    {
        Name = "Population1";
    }

    /// <summary>
    /// Runs after PatientPopulation, since it reads the Query built there.
    /// </summary>
    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // The exclusion set is the union of early glucose of 1000 or more, comfort measures during
        // the hospitalization, and discharge for hospice care. Its count is reported as both the
        // denominator and the numerator exclusion. The same encounters are then handed to
        // RemoveAll.
        var incorrectlyTreatedWithInPeriodAndElevated = Query.EncounterWithEarlyGlucoseGreaterThanOrEqualTo1000OrWithComfortOrHospiceCare;
        if (incorrectlyTreatedWithInPeriodAndElevated.Count > 0)
        {
            result.SetDenominatorExclusion(incorrectlyTreatedWithInPeriodAndElevated.Count);
            result.SetNumeratorExclusion(incorrectlyTreatedWithInPeriodAndElevated.Count);
            Query.RemoveAll(incorrectlyTreatedWithInPeriodAndElevated);
        }

        // MeasureObservation1 fills the day caches the first time it is read. When this method
        // runs before Numerator, that first read comes after RemoveAll, so the cached days reflect
        // the population as it stands at this point.
        var observation = Query.MeasureObservation1;
        result.SetMeasureDenomObservationResult(new List<float> { observation });
    }

    public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Example: two encounters with one and three flagged days give a numerator of 2 and an
        // observation of 4.
        var numerators = Query.EncounterWithHyperglycemicEvents;
        if (numerators.Count > 0)
        {
            result.SetNumerator(numerators.Count);
            result.SetMeasureNumerObservationResult(new List<float> { Query.MeasureObservation2 });
        }
    }

    /// <summary>
    /// Numerator exclusions are already set in DenominatorExclusion, with the same count as the
    /// denominator exclusions.
    /// </summary>
    public override void NumeratorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
    }

    /// <summary>
    /// GlucoseTests, EncounterWithHospitalizationPeriod, ComfortMeasuresCare,
    /// DaysWithGlucoseResults and DaysWithHyperglycemicEvents are cached in fields on first read
    /// and live as long as this instance. The IEnumerable definitions are evaluated again on each
    /// enumeration.
    /// </summary>
    private class CMS871v4Query : EncounterQuery
    {
        /// <summary>
        /// One entry per encounter, holding the hospitalization capped at ten days and one entry
        /// for each whole day in it.
        /// </summary>
        public class DaysWithGlucoseResultsResult
        {
            public EncounterRef Encounter { get; set; }
            public DateRangeRef RelevantPeriod { get; set; }
            public List<DaysWithGlucoseResultRelevantDay> RelevantDays { get; set; }
        }

        /// <summary>
        /// A result above 300 is also at least 200, so HasSevereResult implies HasElevatedResult. A
        /// day whose only tests have no result has HasNoGlucoseTest false, and both result flags
        /// are false as well.
        /// </summary>
        public class DaysWithGlucoseResultRelevantDay
        {
            public int DayNumber { get; set; }
            public DateRangeRef DayPeriod { get; set; }
            public bool HasSevereResult { get; set; }
            public bool HasElevatedResult { get; set; }
            public bool HasNoGlucoseTest { get; set; }
        }

        public class DaysWithHyperglycemicEventsResult
        {
            public EncounterRef Encounter { get; set; }
            public DateRangeRef RelevantPeriod { get; set; }
            public List<EligibleEventDay> EligibleEventDays { get; set; }
        }

        public class EligibleEventDay
        {
            public int DayNumber { get; set; }
            public DateRangeRef DayPeriod { get; set; }
            public bool HasHyperglycemicEvent { get; set; }
        }

        public class EncounterWithHospitalizationPeriodResult
        {
            public EncounterRef QualifyingHospitalization { get; set; }
            public EventRef HospitalizationPeriod { get; set; }
        }

        /// <summary>
        /// HospitalizationPeriod is the full stay. RelevantPeriod is that stay capped at ten days,
        /// and RelevantDays splits RelevantPeriod into whole-day slots.
        /// </summary>
        public class DaysInHospitalizationResult
        {
            public EncounterRef Encounter { get; set; }
            public DateRangeRef HospitalizationPeriod { get; set; }
            public List<DaysInPeriodResult> RelevantDays { get; set; }
            public DateRangeRef RelevantPeriod { get; set; }
        }

        public class DaysInPeriodResult
        {
            public int DayNumber { get; set; }
            public DateRangeRef DayPeriod { get; set; }
        }

        public CMS871v4Query(PatientRoot patient, MeasurementPeriod period)
            : base(patient, period)
        {
        }

        /// <summary>
        /// Keeps inpatient encounters that end in the measurement period and whose patient is at
        /// least 18 at the encounter start. The result is the base for every initial-population
        /// candidate.
        /// </summary>
        private List<EncounterRef> _buildQualifyingEncounter()
        {
            var encounters = new List<EncounterRef>();
            encounters.AddRange(
                from enc in _encounters
                where enc.HasActivity(EncounterPerformed_EncounterInpatient)
                      && enc.EndsDuring(_period)
                      && _patient.AgeAtStart(enc) >= 18
                select enc);
            return encounters;
        }

        private List<ResultActivityRef> _glucoseTests;
        private List<ResultActivityRef> GlucoseTests
        {
            get
            {
                // Filtered once per query instance. Both the day flags and the early-glucose
                // exclusion read it.
                return _glucoseTests ??= _patient.LaboratoryTestPerformed
                    .Where(ltp => ltp.HasActivity(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume))
                    .ToList();
            }
        }

        private List<DaysWithGlucoseResultsResult> _daysWithGlucoseResults;
        public List<DaysWithGlucoseResultsResult> DaysWithGlucoseResults
        {
            get
            {
                // Built once from DaysInHospitalization. Later changes to InitialPopulation do not
                // reach this cache.
                if (_daysWithGlucoseResults == null)
                {
                    _daysWithGlucoseResults = new List<DaysWithGlucoseResultsResult>();
                    foreach (var inpatientEncounter in DaysInHospitalization)
                    {
                        var encounter = inpatientEncounter.Encounter;
                        // This is the period capped at ten days, not the full hospitalization.
                        var hospitalization = inpatientEncounter.RelevantPeriod;

                        var resultsPerDay = new List<DaysWithGlucoseResultRelevantDay>();
                        foreach (var dayOfHospitalization in inpatientEncounter.RelevantDays)
                        {
                            var dayPeriod = dayOfHospitalization.DayPeriod;

                            // Tests are assigned to a day by their start time. Tests that start in
                            // the trailing partial day after the last whole day fall into no slot.
                            var testsInDay = GlucoseTests.Where(glucoseTest => glucoseTest.StartsDuring(dayPeriod)).ToList();
                            // A test with no Result gives a null comparison, which is false, so it
                            // raises neither flag.
                            var bloodGlucoseIsGreaterThan300 = testsInDay.Any(glucoseTest => glucoseTest.Result?.Value.ToDouble() > 300);
                            var bloodGlucoseIsGreaterThanOrEqualTo200 = testsInDay.Any(glucoseTest => glucoseTest.Result?.Value.ToDouble() >= 200);
                            var patientHasNoGlucoseTest = testsInDay.Count == 0;

                            resultsPerDay.Add(new DaysWithGlucoseResultRelevantDay
                            {
                                DayNumber = dayOfHospitalization.DayNumber,
                                DayPeriod = dayPeriod,
                                HasSevereResult = bloodGlucoseIsGreaterThan300,
                                HasElevatedResult = bloodGlucoseIsGreaterThanOrEqualTo200,
                                HasNoGlucoseTest = patientHasNoGlucoseTest,
                            });
                        }

                        _daysWithGlucoseResults.Add(new DaysWithGlucoseResultsResult
                        {
                            Encounter = encounter,
                            RelevantPeriod = hospitalization,
                            RelevantDays = resultsPerDay,
                        });
                    }
                }

                return _daysWithGlucoseResults;
            }
        }

        /// <summary>
        /// Not cached: every enumeration calls HospitalizationWithObservation again for each
        /// encounter.
        /// </summary>
        public IEnumerable<DaysInHospitalizationResult> DaysInHospitalization
        {
            get
            {
                return InitialPopulation
                    .Select(enc => new { enc, hospitalization = _patient.HospitalizationWithObservation(enc) })
                    .Select(a => new { a, relevantPeriod = HospitalDaysMax10(a.hospitalization) })
                    .Select(a => new DaysInHospitalizationResult
                    {
                        Encounter = a.a.enc,
                        HospitalizationPeriod = a.a.hospitalization.EffectiveTime,
                        RelevantPeriod = a.relevantPeriod,
                        RelevantDays = DaysInPeriod(a.relevantPeriod),
                    });
            }
        }

        public static List<DaysInPeriodResult> DaysInPeriod(EventRef e)
        {
            return DaysInPeriod(e.EffectiveTime);
        }

        public static List<DaysInPeriodResult> DaysInPeriod(DateRangeRef e)
        {
            var result = new List<DaysInPeriodResult>();
            var dayNumbers = IntervalToDayNumbers(e);
            foreach (var dayNumber in dayNumbers)
            {
                // Example: Low at 08:00, High 2 days and 5 hours later. Day 1 runs from Low to Low
                // plus one day minus one second, and day 2 runs from Low plus one day to Low plus
                // two days minus one second. The last 5 hours get no slot.
                var day = e.Low.AddDays(dayNumber - 1);
                var dayEnd = (e.High.Value - day).TotalHours < 24 ? day : e.Low.AddDays(dayNumber);
                dayEnd = dayEnd.AddSeconds(-1);

                var period = new DateRangeRef(day, dayEnd);
                result.Add(new DaysInPeriodResult
                {
                    DayNumber = dayNumber,
                    DayPeriod = period,
                });
            }

            return result;
        }

        /// <summary>
        /// High must be set, because reading .Value on a null nullable throws. Example: a 14-day
        /// stay becomes Low to Low plus 10 days, which gives day numbers 1 to 10.
        /// </summary>
        public static DateRangeRef HospitalDaysMax10(EventRef e)
        {
            var end = e.EffectiveTime.High.Value;
            var maxDaysCutoff = e.EffectiveTime.Low.AddDays(10);
            if (end > maxDaysCutoff)
            {
                end = maxDaysCutoff;
            }

            return new DateRangeRef(e.EffectiveTime.Low, end);
        }

        private static int[] IntervalToDayNumbers(EventRef eventRef)
        {
            return IntervalToDayNumbers(eventRef.EffectiveTime);
        }

        private static int[] IntervalToDayNumbers(DateRangeRef d)
        {
            // Returns nothing for a null or open-ended range, so such a period produces no day
            // slots.
            if (d == null || !d.High.HasValue)
            {
                return Array.Empty<int>();
            }

            // Only whole days count. A 36-hour range gives 1.5, which floors to 1, so the result
            // is [1]. A 20-hour range gives 0 and is returned empty, so short stays have no
            // eligible days.
            var days = (int)Math.Floor((d.High.Value - d.Low).TotalDays);
            if (days < 1)
            {
                return Array.Empty<int>();
            }

            var result = new List<int>();
            result.AddRange(Enumerable.Range(1, days));
            return result.ToArray();
        }

        private static bool PriorDayHasElevatedResult(DaysWithGlucoseResultRelevantDay resultDay, DaysWithGlucoseResultsResult encounterWithResultDays, int daysBack)
        {
            // This guard keeps the index in range. Day 2 with daysBack 3 returns false, while day
            // 4 with daysBack 3 reads index 1 (day 2).
            if (resultDay.DayNumber < daysBack)
            {
                return false;
            }

            // DaysInPeriod stores day n at index n - 1, so this index is the day daysBack - 1 days
            // earlier. A daysBack of 2 reads the previous day, and 3 reads the day before that.
            return encounterWithResultDays.RelevantDays[resultDay.DayNumber - daysBack].HasElevatedResult;
        }

        public List<EncounterRef> QualifyingEncounter => GetOrBuild(_buildQualifyingEncounter, nameof(QualifyingEncounter));

        public List<EncounterWithHospitalizationPeriodResult> EncounterWithHospitalizationPeriod
        {
            get
            {
                // Pairs each qualifying encounter with its hospitalization once. The three
                // initial-population definitions all filter this list.
                return _encounterWithHospitalizationPeriod ??= new List<EncounterWithHospitalizationPeriodResult>(
                    QualifyingEncounter.Select(enc => new EncounterWithHospitalizationPeriodResult
                    {
                        QualifyingHospitalization = enc,
                        HospitalizationPeriod = _patient.HospitalizationWithObservation(enc),
                    }));
            }
        }

        #region Dependant Definitions

        private List<EncounterWithHospitalizationPeriodResult> _encounterWithHospitalizationPeriod;

        public List<ResultActivityRef> ComfortMeasuresCare
        {
            get
            {
                // The collection expression merges intervention orders and performed interventions
                // from the comfort-measures value set into one cached list.
                return _comfortMeasuresCare ??=
                [
                    ..from io in _patient.InterventionOrders where io.HasActivity(Valueset_ComfortMeasures) select io,
                    ..from ip in _patient.InterventionPerformed where ip.HasActivity(Valueset_ComfortMeasures) select ip,
                ];
            }
        }

        private List<ResultActivityRef> _comfortMeasuresCare;

        public IEnumerable<EncounterRef> EncounterWithComfortMeasuresDuringHospitalization
        {
            get
            {
                // An encounter matches when any comfort-measures item falls During its
                // hospitalization.
                return InitialPopulation
                    .Where(enc => ComfortMeasuresCare
                        .Any(cmc => cmc.During(_patient.HospitalizationWithObservation(enc))));
            }
        }

        public IEnumerable<EncounterRef> EncounterWithDischargeForHospiceCare
        {
            get
            {
                // The null check comes first, because ValueSets is read from DischargeCode.
                return InitialPopulation
                    .Where(enc => enc.DischargeCode is not null
                                  && enc.DischargeCode.ValueSets.ContainsAny(
                                      Discharge_ToHomeForHospiceCare,
                                      Discharge_ToHealthCareFacilityForHospiceCare));
            }
        }

        public List<EncounterRef> EncounterWithEarlyGlucoseGreaterThanOrEqualTo1000OrWithComfortOrHospiceCare
        {
            get
            {
                var encounter = new List<EncounterRef>();
                // Union drops duplicates, so an encounter meeting several criteria is counted and
                // removed once.
                encounter.AddRange(
                    EncounterWithEarlyGlucoseGreaterThanOrEqualTo1000Within1HourPriorToAnd6HoursAfterEncounterStart
                        .Union(EncounterWithComfortMeasuresDuringHospitalization)
                        .Union(EncounterWithDischargeForHospiceCare));

                return encounter;
            }
        }

        public IEnumerable<EncounterRef> EncounterWithEarlyGlucoseGreaterThanOrEqualTo1000Within1HourPriorToAnd6HoursAfterEncounterStart
        {
            get
            {
                // Example: a hospitalization starting at 10:00 gives a scan window from 09:00 to
                // 16:00. A test must fall in that window, have a result of at least 1000 and start
                // before the hospitalization ends.
                return InitialPopulation
                    .Select(enc => new { enc, hospitalization = _patient.HospitalizationWithObservation(enc) })
                    .Select(a => new
                    {
                        a,
                        scanPeriod = new DateRangeRef(a.hospitalization.EffectiveTime.Low.AddHours(-1), a.hospitalization.EffectiveTime.Low.AddHours(6)),
                    })
                    .Where(a => GlucoseTests.Any(glucoseTest =>
                        glucoseTest.Result?.Value.ToDouble() >= 1000
                        && glucoseTest.During(a.scanPeriod)
                        && glucoseTest.StartsBeforeEnd(a.a.hospitalization)))
                    .Select(a => a.a.enc);
            }
        }

        public IEnumerable<EncounterRef> EncounterWithElevatedGlucoseGreaterThanOrEqualTo200
        {
            get
            {
                // Uses the full hospitalization, not the ten-day cap. The glucose test must start
                // during it and have a result of at least 200.
                return EncounterWithHospitalizationPeriod
                    .Where(hospitalization => _patient.LaboratoryTestPerformed
                        .Any(ltp => ltp.HasActivity(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume)
                                    && ltp.StartsDuring(hospitalization.HospitalizationPeriod)
                                    && ltp.Result?.Value.ToDouble() >= 200))
                    .Select(hospitalization => hospitalization.QualifyingHospitalization);
            }
        }

        public IEnumerable<EncounterRef> EncounterWithExistingDiabetesDiagnosis
        {
            get
            {
                // Any diabetes diagnosis starting before the hospitalization ends matches,
                // including one that started before admission.
                return EncounterWithHospitalizationPeriod
                    .Where(hospitalization => _patient.Diagnosis
                        .Any(d => d.HasActivity(Diagnosis_Diabetes)
                                  && d.StartsBeforeEnd(hospitalization.HospitalizationPeriod)))
                    .Select(hospitalization => hospitalization.QualifyingHospitalization);
            }
        }

        public IEnumerable<EncounterRef> EncounterWithHypoglycemicMedication
        {
            get
            {
                // The medication must start during the hospitalization.
                return EncounterWithHospitalizationPeriod
                    .Where(hospitalization => _patient.MedicationsAdministered
                        .Any(ma => ma.HasActivity(MedicationAdministered_HypoglycemicsTreatmentMedications)
                                   && ma.StartsDuring(hospitalization.HospitalizationPeriod)))
                    .Select(hospitalization => hospitalization.QualifyingHospitalization);
            }
        }

        #endregion Dependant Definitions

        #region Measure Observations

        /// <summary>
        /// Day 1 is never included, so a stay capped at ten days contributes 9 eligible days.
        /// </summary>
        public float MeasureObservation1 =>
            DaysWithHyperglycemicEvents
                .Where(dwhe => QualifyingEncounter.Contains(dwhe.Encounter))
                .Sum(enc => enc.EligibleEventDays.Count);

        /// <summary>
        /// Counts only the eligible days flagged as having an event.
        /// </summary>
        public float MeasureObservation2 =>
            DaysWithHyperglycemicEvents
                .Where(EncounterWithEventDays => QualifyingEncounter.Contains(EncounterWithEventDays.Encounter))
                .Sum(e => e.EligibleEventDays.Count(eventDay => eventDay.HasHyperglycemicEvent));

        public List<DaysWithHyperglycemicEventsResult> DaysWithHyperglycemicEvents
        {
            get
            {
                if (_daysWithHyperglycemicEvents == null)
                {
                    _daysWithHyperglycemicEvents = new List<DaysWithHyperglycemicEventsResult>();
                    foreach (var daysWithGlucoseResults in DaysWithGlucoseResults)
                    {
                        var eligibleEventDaysInEncounter = new List<EligibleEventDay>();
                        foreach (var relevantDays in daysWithGlucoseResults.RelevantDays)
                        {
                            // Day 1 is skipped and never becomes an eligible day.
                            if (relevantDays.DayNumber <= 1)
                            {
                                continue;
                            }

                            // Example: on day 4, with no test that day and results of at least 200
                            // on days 3 and 2, the day is an event. On day 2 the lookback with 3
                            // returns false, so only a result above 300 flags that day.
                            var dayWithHyperglycemicEvent =
                                relevantDays.HasSevereResult ||
                                (relevantDays.HasNoGlucoseTest
                                 && PriorDayHasElevatedResult(relevantDays, daysWithGlucoseResults, 2)
                                 && PriorDayHasElevatedResult(relevantDays, daysWithGlucoseResults, 3));
                            eligibleEventDaysInEncounter.Add(new EligibleEventDay
                            {
                                DayNumber = relevantDays.DayNumber,
                                DayPeriod = relevantDays.DayPeriod,
                                HasHyperglycemicEvent = dayWithHyperglycemicEvent,
                            });
                        }

                        _daysWithHyperglycemicEvents.Add(new DaysWithHyperglycemicEventsResult
                        {
                            Encounter = daysWithGlucoseResults.Encounter,
                            RelevantPeriod = daysWithGlucoseResults.RelevantPeriod,
                            EligibleEventDays = eligibleEventDaysInEncounter,
                        });
                    }
                }

                return _daysWithHyperglycemicEvents;
            }
        }

        private List<DaysWithHyperglycemicEventsResult> _daysWithHyperglycemicEvents;

        public List<EncounterRef> EncounterWithHyperglycemicEvents
        {
            get
            {
                var congestiveHeartFailureDx = new List<EncounterRef>();

                // Lists each encounter that has at least one flagged day. Numerator counts this
                // list.
                congestiveHeartFailureDx.AddRange(
                    DaysWithHyperglycemicEvents
                        .Where(HyperglycemicEventDays => HyperglycemicEventDays.EligibleEventDays.Any(eed => eed.HasHyperglycemicEvent))
                        .Select(HyperglycemicEventDays => HyperglycemicEventDays.Encounter));

                return congestiveHeartFailureDx;
            }
        }

        #endregion Measure Observations
    }

    /// <summary>
    /// Replaced on every PatientPopulation call. The other overrides read it, so they see the query
    /// of the most recent patient.
    /// </summary>
    private CMS871v4Query Query;

    /// <summary>
    /// Value set identifiers. The queries above match codes against them with HasActivity and
    /// ContainsAny.
    /// </summary>
    private const string Diagnosis_Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";
    private const string Discharge_ToHomeForHospiceCare = "2.16.840.1.113883.3.117.1.7.1.209";
    private const string Discharge_ToHealthCareFacilityForHospiceCare = "2.16.840.1.113883.3.117.1.7.1.207";
    private const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
    private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
    private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
    private const string LaboratoryTestPerformed_GlucoseLabTestMassPerVolume = "2.16.840.1.113762.1.4.1248.34";
    private const string MedicationAdministered_HypoglycemicsTreatmentMedications = "2.16.840.1.113762.1.4.1196.394";
    private const string Valueset_ComfortMeasures = "1.3.6.1.4.1.33895.1.3.0.45";

    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // A new query discards every cache left from the previous patient.
        Query = new CMS871v4Query(patient, period);
        // Union removes encounters that meet more than one of the three criteria, so each is
        // counted once.
        var initialPopulation = Query.EncounterWithExistingDiabetesDiagnosis
            .Union(Query.EncounterWithHypoglycemicMedication)
            .Union(Query.EncounterWithElevatedGlucoseGreaterThanOrEqualTo200)
            .ToList();

        // With no matching encounters, neither the population count nor the initial population is
        // set.
        if (initialPopulation.Count > 0)
        {
            result.SetPatientPopulation(initialPopulation.Count);
            Query.SetInitialPopulation(initialPopulation);
        }
    }
}
