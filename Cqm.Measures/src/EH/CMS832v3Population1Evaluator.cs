/*
 * Counts, for one patient, the inpatient stays that enter the initial population, are excluded
 * from the denominator, or reach the numerator, using creatinine results, eGFR, dialysis timing,
 * diagnoses and procedures. PatientPopulation must run first, because it creates the per-patient
 * CMS832v3Query that DenominatorExclusion and Numerator read, and it hands the initial stays to
 * that query. DenominatorExclusion counts its matches and then removes them from the query. The
 * nested query class builds every stay set from shared creatinine lists sorted by time or by
 * value. It caches the heavier sets, and most criteria start from the cached initial-population
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH;

/// <summary>
/// CMS832v3 - Acute Kidney Injury (AKI) Utilization of the Kidney Damage Risk Reduction Bundle
/// </summary>
/// <remarks>
/// http://ecqi.healthit.gov/ecqm/measures/cms832v3
/// </remarks>
public class CMS832v3Population1Evaluator : LogicEvaluator
{
    /// <summary>
    /// Value-set identifiers are tested with HasActivity, while the three plain codes for heart
    /// rate, respiratory rate and systolic pressure are tested with HasActivityCode.
    /// </summary>
    private const string Diagnosis_HighRiskDiagnosisForAKI = "2.16.840.1.113762.1.4.1248.12";
    private const string Diagnosis_ObstetricalOrPregnancyRelatedConditions = "2.16.840.1.113883.3.117.1.7.1.263";
    private const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
    private const string EncounterPerformed_InpatientEncounter = "2.16.840.1.113883.3.666.5.307";
    private const string LaboratoryTestPerformed_CreatinineMassPerVolume = "2.16.840.1.113762.1.4.1248.21";
    private const string PhsyicalExamPerformed_BodyTemperature = "2.16.840.1.113762.1.4.1045.152";
    private const string PhysicalExamPerformed_HeartRateCode = "8867-4";
    private const string PhysicalExamPerformed_RespiratoryRateCode = "9279-1";
    private const string PhysicalExamPerformed_SystolicBloodPressureCode = "8480-6";
    private const string ProcedurePerformed_HighRiskProceduresForAKI = "2.16.840.1.113762.1.4.1248.19";
    private const string ProcedurePerformed_HospitalBasedDialysisServices = "2.16.840.1.113762.1.4.1248.199";

    /// <summary>
    /// Both arrays are matched by exact string membership against a diagnosis's PresentOnAdmission
    /// value; any other value, null included, matches neither.
    /// </summary>
    protected static readonly string[] PresentOnAdmission_NoUnableToDetermine = { "N", "U", "W" };
    protected static readonly string[] PresentOnAdmission_YesOrUnableToDetermine = { "Y", "W" };
    /// <summary>
    /// Per-patient state shared by the three overrides; it is replaced on every PatientPopulation
    /// call, so the other overrides see only the current patient's data.
    /// </summary>
    private CMS832v3Query Query;

    public CMS832v3Population1Evaluator() { Name = "Population1"; }

    /// <summary>
    /// Dereferences Query, so it assumes PatientPopulation has already run for this patient.
    /// </summary>
    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Union drops repeated encounters under their default equality, so a stay that meets
        // several exclusion criteria is counted once. ToList fixes the set before RemoveAll
        // changes the query.
        var excludes = Query.EncounterWith0_3mgdLOrMoreIncreaseInCreatinineWithinFirst48Hours
            .Union(Query.EncounterWithIndexEgfrLessThan60WithinFirst48Hours)
            .Union(Query.EncounterWithLessThan2CreatinineResultsWithinFirst48Hours)
            .Union(Query.EncounterWithKidneyDialysisStarted48HoursOrLessAfterArrivalWithoutHighCreatinine)
            .Union(Query.EncounterWithHighRiskDiagnosisForAki)
            .Union(Query.EncounterWithHighRiskProceduresForAki)
            .ToList();

        if (excludes.Count != 0)
        {
            result.SetDenominatorExclusion(excludes.Count);
            // Removal happens after counting so the result records every excluded stay, and the
            // query no longer holds them as denominator stays.
            Query.RemoveAll(excludes);
        }
    }

    /// <summary>
    /// Reads the same per-patient Query; the stays it counts are not removed from the query.
    /// </summary>
    public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // A stay counts if its creatinine doubled after the first 48 hours, or if dialysis began
        // after 48 hours and the stay is not within a doubling stay. Union keeps each stay once.
        var excludes = Query.EncounterWith2TimesSerumCreatinineIncrease
            .Union(Query.EncounterWithKidneyDialysisStartedMoreThan48HoursAfterArrivalWithoutHighCreatinine)
            .ToList();

        if (excludes.Count != 0)
        {
            result.SetNumerator(excludes.Count);
        }
    }

    /// <summary>
    /// Builds a new query for this patient and computes the stays that every later step starts
    /// from.
    /// </summary>
    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        Query = new CMS832v3Query(patient, period);
        var encounters = Query.EncounterWithCreatinineAndWithoutObstetricalConditions;

        if (encounters.Count != 0)
        {
            result.SetPatientPopulation(encounters.Count);
            // Runs only when at least one stay qualifies; with none, the result is left unset.
            Query.SetInitialPopulation(encounters);
        }
    }

    /// <summary>
    /// Holds the patient's stays and creatinine lists and derives each measure criterion from them.
    /// List-typed properties go through GetOrBuild, while IEnumerable properties are deferred LINQ
    /// queries that are evaluated again on every enumeration.
    /// </summary>
    private class CMS832v3Query : EncounterQuery
    {
        /// <summary>
        /// Lazily filled copy of creatinine results in the period, in start order; most per-stay
        /// lookups filter this list.
        /// </summary>
        private List<ResultActivityRef> _creatinineResultsInPeriodChronological;
        /// <summary>
        /// Per-stay cache of creatinine results during the stay, sorted by value, so the first item
        /// is the lowest and the last is the highest.
        /// </summary>
        private Dictionary<EncounterRef, List<ResultActivityRef>> _serumCreatinineSequenceByQuantity;
        /// <summary>
        /// Creatinine results from any date, with no period filter, sorted by value; it feeds the
        /// per-stay value cache.
        /// </summary>
        private List<ResultActivityRef> _serumCreatinineSequenceByQuantityAllEncounters;
        /// <summary>
        /// Per-stay cache of in-period creatinine results during the stay, in start order.
        /// </summary>
        private Dictionary<EncounterRef, List<ResultActivityRef>> _serumCreatinineSequencebyTime;

        public CMS832v3Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period)
        {
            _serumCreatinineSequenceByQuantity = new();
            _serumCreatinineSequencebyTime = new();
            PatientIsFemale = patient.PatientRef.AdministrativeGenderCode == "F";
            PatientIsMale = patient.PatientRef.AdministrativeGenderCode == "M";
            // Any code other than "F", including "M" and a missing code, gets 1.18 as the upper
            // normal creatinine level. The two increase builders require a raised result above
            // this level.
            SerumCreatinineNormal = patient.PatientRef.AdministrativeGenderCode == "F" ? 1.02 : 1.18;
        }

        /// <summary>
        /// A stay qualifies by the lowest-in-first-24-hours check, or else by the
        /// first-in-48-hours check. The choice is made for each stay.
        /// </summary>
        public IEnumerable<EncounterRef> EncounterWith0_3mgdLOrMoreIncreaseInCreatinineWithinFirst48Hours =>
            IncreaseOf0_3OrMoreUsingLowestCreatinineWithin24Hours
                .Union(IncreaseOf0_3OrMoreUsingFirstCreatinineWithinFirst48Hours);

        /// <summary>
        /// Stays whose creatinine rose to at least 1.5 times a lowest value from the 7 days before;
        /// built by _buildEncounterWith1_5TimesSerumCreatinineIncrease through GetOrBuild.
        /// </summary>
        public List<EncounterRef> EncounterWith1_5TimesSerumCreatinineIncrease => GetOrBuild(new QueryBuilder(_buildEncounterWith1_5TimesSerumCreatinineIncrease), nameof(EncounterWith1_5TimesSerumCreatinineIncrease));

        /// <summary>
        /// Subset of the 1.5-times stays with a rise to at least double the lowest earlier value in
        /// the stay; built by _buildEncounterWith2TimesSerumCreatinineIncrease.
        /// </summary>
        public List<EncounterRef> EncounterWith2TimesSerumCreatinineIncrease => GetOrBuild(new QueryBuilder(_buildEncounterWith2TimesSerumCreatinineIncrease), nameof(EncounterWith2TimesSerumCreatinineIncrease));

        /// <summary>
        /// Returns nothing unless the sex code is "F" or "M". Otherwise it keeps inpatient stays
        /// whose hospitalization lasts at least 48 hours, ending in the period, with age at start
        /// not under 18; for example a stay of exactly 48.0 hours passes the &gt;= 48 test.
        /// </summary>
        public IEnumerable<EncounterRef> EncounterWithAge18AndLengthOfStay48HoursOrMoreAndMaleOrFemaleSex =>
            (!PatientIsFemale && !PatientIsMale)
                ? Array.Empty<EncounterRef>()
                : _encounters
                .Where(enc => enc.HasActivity(EncounterPerformed_InpatientEncounter))
                .Select(enc => new { enc, hospitalization = _patient.HospitalizationWithObservation(enc) })
                .Select(a => new { a, durationHours = (a.hospitalization.EffectiveTime.High.Value - a.hospitalization.EffectiveTime.Low).TotalHours })
                .Where(a => a.durationHours >= 48 && a.a.enc.EndsDuring(_period) && !(_patient.AgeAtStart(a.a.enc) < 18))
                .Select(a => a.a.enc);

        /// <summary>
        /// The initial population, cached: stays from InpatientEncounterWithCreatinine with no
        /// obstetrical or pregnancy diagnosis. Most other criteria filter this list.
        /// </summary>
        public List<EncounterRef> EncounterWithCreatinineAndWithoutObstetricalConditions => GetOrBuild(new QueryBuilder(_buildEncounterWithCreatinineAndWithoutObstetricalConditions), nameof(EncounterWithCreatinineAndWithoutObstetricalConditions));

        /// <summary>
        /// A high-risk diagnosis counts only when its present-on-admission value is in the
        /// yes-or-unable array and the stay lies within its own hospitalization.
        /// </summary>
        public IEnumerable<EncounterRef> EncounterWithHighRiskDiagnosisForAki =>
            EncounterWithCreatinineAndWithoutObstetricalConditions
            .Where(enc => enc.During(_patient.HospitalizationWithObservation(enc)) && enc.Diagnosis.Any(d => d.HasActivity(Diagnosis_HighRiskDiagnosisForAKI) && POA_YesOrUnableToDetermine(d)));

        /// <summary>
        /// Any high-risk procedure that starts during the hospitalization counts, whatever its
        /// timing within the stay.
        /// </summary>
        public IEnumerable<EncounterRef> EncounterWithHighRiskProceduresForAki =>
            EncounterWithCreatinineAndWithoutObstetricalConditions
            .Where(enc => _patient.ProceduresPerformed.Any(pp => pp.HasActivity(ProcedurePerformed_HighRiskProceduresForAKI) && pp.StartsDuring(_patient.HospitalizationWithObservation(enc))));

        /// <summary>
        /// At most one side can return stays, because each eGFR method returns 0 for the other sex,
        /// and 0 is filtered out.
        /// </summary>
        public IEnumerable<EncounterRef> EncounterWithIndexEgfrLessThan60WithinFirst48Hours =>
            MaleEncounterWithEgfrLessThan60
            .Union(FemaleEncounterWithEgfrLessThan60);

        /// <summary>
        /// Dialysis must start both within the hospitalization and within the 48 hours that follow
        /// its start.
        /// </summary>
        public IEnumerable<EncounterRef> EncounterWithKidneyDialysisStarted48HoursOrLessAfterArrival =>
            EncounterWithCreatinineAndWithoutObstetricalConditions
                .Select(enc => new { enc, hospitalization = _patient.HospitalizationWithObservation(enc) })
                .Select(a => new { a, first48Hours = new DateRangeRef(a.hospitalization.EffectiveTime.Low, a.hospitalization.EffectiveTime.Low.AddHours(48)) })
                .Where(a => _patient.ProceduresPerformed.Any(pp => pp.HasActivity(ProcedurePerformed_HospitalBasedDialysisServices) && pp.StartsDuring(a.a.hospitalization) && pp.StartsDuring(a.first48Hours)))
                .Select(a => a.a.enc);

        /// <summary>
        /// Drops early-dialysis stays that fall within any stay on the doubling list, so those
        /// stays are left to the numerator checks.
        /// </summary>
        public IEnumerable<EncounterRef> EncounterWithKidneyDialysisStarted48HoursOrLessAfterArrivalWithoutHighCreatinine =>
            EncounterWithKidneyDialysisStarted48HoursOrLessAfterArrival
            .Where(enc => !EncounterWith2TimesSerumCreatinineIncrease.Any(e2c => enc.During(e2c)));

        /// <summary>
        /// Unlike its early counterpart, this starts from the query's own encounter set, not the
        /// initial-population list. It needs an end time and a stay longer than 48 hours, then
        /// looks for dialysis starting from hour 48 to the end.
        /// </summary>
        public IEnumerable<EncounterRef> EncounterWithKidneyDialysisStartedMoreThan48HoursAfterArrival =>
            _encounters
            .Select(enc => new { enc, hospitalization = _patient.HospitalizationWithObservation(enc) })
            .Where(a => a.hospitalization.EffectiveTime.High.HasValue && (a.hospitalization.EffectiveTime.High.Value - a.hospitalization.EffectiveTime.Low).TotalHours > 48)
            .Select(a => new { a, hospitalizationExceptFirst48Hours = new DateRangeRef(a.hospitalization.EffectiveTime.Low.AddHours(48), a.hospitalization.EffectiveTime.High) })
            .Where(a => _patient.ProceduresPerformed.Any(pp => pp.HasActivity(ProcedurePerformed_HospitalBasedDialysisServices) && pp.StartsDuring(a.hospitalizationExceptFirst48Hours) && pp.StartsDuring(a.a.hospitalization)))
            .Select(a => a.a.enc);

        /// <summary>
        /// Same exclusion of doubling stays as the early-dialysis variant; Numerator unions this
        /// set with the doubling stays.
        /// </summary>
        public IEnumerable<EncounterRef> EncounterWithKidneyDialysisStartedMoreThan48HoursAfterArrivalWithoutHighCreatinine =>
            EncounterWithKidneyDialysisStartedMoreThan48HoursAfterArrival
            .Where(enc => !EncounterWith2TimesSerumCreatinineIncrease.Any(e2c => enc.During(e2c)));

        /// <summary>
        /// Counts in-period creatinine results starting in the first 48 hours; zero or one result
        /// excludes the stay.
        /// </summary>
        public IEnumerable<EncounterRef> EncounterWithLessThan2CreatinineResultsWithinFirst48Hours =>
            EncounterWithCreatinineAndWithoutObstetricalConditions
            .Where(enc => CreatinineLabTestwithResultwithinFirst48Hours(enc).Count < 2);

        /// <summary>
        /// FemaleeGFR returns 0 both for non-female patients and for stays with no index
        /// creatinine, so 0 is skipped rather than read as a low eGFR.
        /// </summary>
        public IEnumerable<EncounterRef> FemaleEncounterWithEgfrLessThan60 =>
            EncounterWithCreatinineAndWithoutObstetricalConditions
            .Select(enc => new { enc, femaleeGFR = FemaleeGFR(enc) })
            .Where(a => a.femaleeGFR != 0 && a.femaleeGFR < 60)
            .Select(a => a.enc);

        /// <summary>
        /// The index result is the stay's first creatinine that starts in the first 48
        /// hours. A later result, also in the first 48 hours and within 48 hours after the index,
        /// must exceed it by more than 0.299. For example, 1.0 then 1.3 gives 0.30000000000000004,
        /// which passes. The 0.299 cut-off lets an exact 0.3 rise pass despite floating-point
        /// error.
        /// </summary>
        public IEnumerable<EncounterRef> IncreaseOf0_3OrMoreUsingFirstCreatinineWithinFirst48Hours =>
            EncounterWithCreatinineAndWithoutObstetricalConditions
                .Select(enc => new { enc, hospitalization = _patient.HospitalizationWithObservation(enc) })
                .Select(a => new { a, first48Hours = new DateRangeRef(a.hospitalization.EffectiveTime.Low, a.hospitalization.EffectiveTime.Low.AddHours(48)) })
                .Select(a => new { a, lowestValue = FirstSerumCreatinineIn48Hours(a.a.enc)?.Result.Value.ToDouble() ?? double.NaN })
                .Select(a => new { a, creatinineChronological = SerumCreatinineSequencebyTime(a.a.a.enc) })
                .Where(a => a.creatinineChronological.Any(index => index.Result.Value.ToDouble() == a.a.lowestValue && index.StartsDuring(a.a.a.a.hospitalization) && index.StartsDuring(a.a.a.first48Hours) && a.creatinineChronological.Any(subsequent =>
                    subsequent.StartsAfterStart(index) && subsequent.StartsDuring(a.a.a.a.hospitalization) && subsequent.StartsDuring(a.a.a.first48Hours)
                            && index.StartsDuring(new DateRangeRef(subsequent.EffectiveTime.Low.AddHours(-48), subsequent.EffectiveTime.Low))
                            && (subsequent.Result.Value.ToDouble() - a.a.lowestValue > 0.299))))
                .Select(a => a.a.a.a.enc);

        /// <summary>
        /// Stays with a 0.3 rise over the lowest creatinine of the first 24 hours; built by
        /// _buildIncreaseOf0_3OrMoreUsingLowestCreatinineWithin24Hours.
        /// </summary>
        public List<EncounterRef> IncreaseOf0_3OrMoreUsingLowestCreatinineWithin24Hours => GetOrBuild(new QueryBuilder(_buildIncreaseOf0_3OrMoreUsingLowestCreatinineWithin24Hours), nameof(IncreaseOf0_3OrMoreUsingLowestCreatinineWithin24Hours));

        /// <summary>
        /// Qualifying stays also need an in-period creatinine result starting after hour 48 of the
        /// hospitalization, which is why the initial population holds only stays with a later
        /// result.
        /// </summary>
        public IEnumerable<EncounterRef> InpatientEncounterWithCreatinine =>
            EncounterWithAge18AndLengthOfStay48HoursOrMoreAndMaleOrFemaleSex
                .Select(enc => new { enc, hospitalization = _patient.HospitalizationWithObservation(enc) })
                .Select(a => new { a, hospitalizationExceptFirst48Hours = new DateRangeRef(a.hospitalization.EffectiveTime.Low.AddHours(48), a.hospitalization.EffectiveTime.High) })
                .Where(a => CreatinineResultsInPeriodChronological.Any(ltp => ltp.StartsDuring(a.hospitalizationExceptFirst48Hours) && ltp.StartsDuring(a.a.hospitalization)))
                .Select(a => a.a.enc);

        /// <summary>
        /// Same 0-as-missing rule as the female variant, using MaleeGFR.
        /// </summary>
        public IEnumerable<EncounterRef> MaleEncounterWithEgfrLessThan60 =>
            EncounterWithCreatinineAndWithoutObstetricalConditions
            .Select(enc => new { enc, maleeGFR = MaleeGFR(enc) })
            .Where(a => a.maleeGFR != 0 && a.maleeGFR < 60)
            .Select(a => a.enc);

        public bool PatientIsFemale { get; }

        public bool PatientIsMale { get; }

        public double SerumCreatinineNormal { get; }

        /// <summary>
        /// Built once per query on first use, then shared; OrderBy is stable, so results with the
        /// same start keep their source order.
        /// </summary>
        private List<ResultActivityRef> CreatinineResultsInPeriodChronological =>
            _creatinineResultsInPeriodChronological ??
            (_creatinineResultsInPeriodChronological =
                new List<ResultActivityRef>(_patient.LaboratoryTestPerformed
                    .Where(ltp => ltp.HasActivity(LaboratoryTestPerformed_CreatinineMassPerVolume) && ltp.StartsDuring(_period) && ltp.Result != null)
                    .OrderBy(ltp => ltp.EffectiveTime.Low)));

        /// <summary>
        /// Unlike the list above, this keeps results from outside the measurement period; per-stay
        /// filtering happens in SerumCreatinineSequenceByQuantity.
        /// </summary>
        private List<ResultActivityRef> SerumCreatinineSequenceByQuantityAllEncounters =>
            _serumCreatinineSequenceByQuantityAllEncounters ??
            (_serumCreatinineSequenceByQuantityAllEncounters =
                new List<ResultActivityRef>(_patient.LaboratoryTestPerformed
                    .Where(ltp => ltp.HasActivity(LaboratoryTestPerformed_CreatinineMassPerVolume) && ltp.Result != null)
                    .OrderBy(ltp => ltp.Result.Value.ToDouble())));

        /// <summary>
        /// Returns a new list on each call, in start order, holding results that start both in the
        /// hospitalization and in the 48 hours after its start.
        /// </summary>
        public List<ResultActivityRef> CreatinineLabTestwithResultwithinFirst48Hours(EncounterRef enc)
        {
            var hospitalization = _patient.HospitalizationWithObservation(enc);
            var hospitalizationFirst48Hours = new DateRangeRef(hospitalization.EffectiveTime.Low, hospitalization.EffectiveTime.Low.AddHours(48));

            var creatinineTests = new List<ResultActivityRef>();
            creatinineTests.AddRange(CreatinineResultsInPeriodChronological
                .Where(ltp => ltp.HasActivity(LaboratoryTestPerformed_CreatinineMassPerVolume)
                    && ltp.StartsDuring(hospitalizationFirst48Hours)
                    && ltp.StartsDuring(hospitalization)));
            return creatinineTests;
        }

        /// <summary>
        /// Earliest in-period creatinine of the stay, or null when the stay has none.
        /// </summary>
        public ResultActivityRef EarliestSerumCreatinine(EncounterRef enc) => SerumCreatinineSequencebyTime(enc).FirstOrDefault();

        /// <summary>
        /// Estimates eGFR from the index creatinine and age at start, with 0.7 as the divisor.
        /// Example: creatinine 0.7 at age 50 gives A = 1, B = 1, C = 0.9938^50 ≈ 0.733, so eGFR ≈
        /// 142 × 0.733 × 1.012 ≈ 105.
        /// </summary>
        public double FemaleeGFR(EncounterRef enc)
        {
            if (PatientIsFemale)
            {
                var indexCreatinineResult = IndexCreatinine(enc);
                if (indexCreatinineResult == null)
                {
                    return 0d;
                }

                var SCr = indexCreatinineResult.Result.Value.ToDouble();
                var A = Math.Pow(Math.Min(SCr / 0.7, 1), -0.241);
                var B = Math.Pow(Math.Max(SCr / 0.7, 1), -1.200);
                var C = Math.Pow(0.9938, _patient.AgeAtStart(enc));
                var eGFR = 142.0d * A * B * C * 1.012d;
                return eGFR;
            }
            else
            {
                return 0d;
            }
        }

        /// <summary>
        /// Sorts by start time and skips results whose value is 0. A reading with no Result still
        /// passes the filter, and if it is the earliest, the method returns 0.
        /// </summary>
        public double FirstBodyTemperature(EncounterRef enc) =>
                _patient.PhysicalExamsPerformed
                    .Where(pep => pep.HasActivity(PhsyicalExamPerformed_BodyTemperature) && pep.StartsDuring(_patient.HospitalizationWithObservation(enc)) && pep.Result?.Value.ToDouble() != 0)
                    .OrderBy(pep => pep.EffectiveTime.Low)
                    .FirstOrDefault()?.Result?.Value.ToDouble() ?? 0;

        /// <summary>
        /// Takes the first match in the order PhysicalExamsPerformed yields, with no sort by time;
        /// 0 means none found.
        /// </summary>
        public double FirstHeartRate(EncounterRef enc) =>
            _patient.PhysicalExamsPerformed
                .Where(pep => pep.HasActivityCode(PhysicalExamPerformed_HeartRateCode) && pep.StartsDuring(_patient.HospitalizationWithObservation(enc)) && pep.Result?.Value.ToDouble() != 0)
                .FirstOrDefault()?.Result?.Value.ToDouble() ?? 0;

        /// <summary>
        /// Same ordering and zero rules as FirstHeartRate.
        /// </summary>
        public double FirstRespiratoryRate(EncounterRef enc) =>
            _patient.PhysicalExamsPerformed
                .Where(pep => pep.HasActivityCode(PhysicalExamPerformed_RespiratoryRateCode) && pep.StartsDuring(_patient.HospitalizationWithObservation(enc)) && pep.Result?.Value.ToDouble() != 0)
                .FirstOrDefault()?.Result?.Value.ToDouble() ?? 0;

        /// <summary>
        /// The list is already in start order, so FirstOrDefault gives the earliest result in the
        /// first 48 hours, or null.
        /// </summary>
        public ResultActivityRef FirstSerumCreatinineIn48Hours(EncounterRef enc)
        {
            var hospitalization = _patient.HospitalizationWithObservation(enc);
            var hospitalizationFirst48Hours = new DateRangeRef(hospitalization.EffectiveTime.Low, hospitalization.EffectiveTime.Low.AddHours(48));
            return CreatinineResultsInPeriodChronological
                .Where(ltp => ltp.StartsDuring(hospitalizationFirst48Hours) && ltp.StartsDuring(hospitalization))
                .FirstOrDefault();
        }

        /// <summary>
        /// Earliest nonzero systolic reading during the hospitalization; 0 when there is none.
        /// </summary>
        public double FirstSystolicBloodPressure(EncounterRef enc)
        {
            var hospitalization = _patient.HospitalizationWithObservation(enc);
            return _patient.PhysicalExamsPerformed
                .Where(pep => pep.StartsDuring(hospitalization) && pep.HasActivityCode(PhysicalExamPerformed_SystolicBloodPressureCode) && pep.Result?.Value.ToDouble() != 0)
                .OrderBy(pep => pep.EffectiveTime.Low)
                .FirstOrDefault()?.Result?.Value.ToDouble() ?? 0;
        }

        /// <summary>
        /// The per-stay list is sorted by value, so the last item is the highest result.
        /// </summary>
        public ResultActivityRef HighestSerumCreatinine(EncounterRef enc) => SerumCreatinineSequenceByQuantity(enc).LastOrDefault();

        /// <summary>
        /// Returns 0 when the stay has no creatinine. Example: highest 3.0 gives 2.0.
        /// </summary>
        public double IncreaseInCreatinine1_5(EncounterRef enc) => HighestSerumCreatinine(enc)?.Result.Value.ToDouble() / 1.5 ?? 0d;

        /// <summary>
        /// Example: highest 3.0 gives 1.5; 0 when the stay has no creatinine.
        /// </summary>
        public double IncreaseInCreatinine2_0(EncounterRef enc) => HighestSerumCreatinine(enc)?.Result.Value.ToDouble() / 2 ?? 0d;

        /// <summary>
        /// Prefers the lowest result of the first 24 hours and falls back to the first result of
        /// the first 48 hours; null only when neither window has a result.
        /// </summary>
        public ResultActivityRef IndexCreatinine(EncounterRef enc)
        {
            return LowestSerumCreatinineIn24Hours(enc) ?? FirstSerumCreatinineIn48Hours(enc);
        }

        public ResultActivityRef LowestSerumCreatinine(EncounterRef enc) => SerumCreatinineSequenceByQuantity(enc).FirstOrDefault();

        /// <summary>
        /// Stable OrderBy on value over a time-ordered list, so equal lowest values resolve to the
        /// earliest one.
        /// </summary>
        public ResultActivityRef LowestSerumCreatinineIn24Hours(EncounterRef enc)
        {
            var hospitalization = _patient.HospitalizationWithObservation(enc);
            var hospitalizationFirst24Hours = new DateRangeRef(hospitalization.EffectiveTime.Low, hospitalization.EffectiveTime.Low.AddHours(24));
            return CreatinineResultsInPeriodChronological
                .Where(ltp => ltp.StartsDuring(hospitalizationFirst24Hours) && ltp.StartsDuring(hospitalization))
                .OrderBy(ltp => ltp.Result.Value.ToDouble())
                .FirstOrDefault();
        }

        /// <summary>
        /// Because the list is sorted by value, the first result that starts before the given test
        /// is the lowest such value; the test itself is excluded by reference.
        /// </summary>
        public ResultActivityRef LowestSerumCreatininePrior(EncounterRef enc, ResultActivityRef creatinineTest) =>
            SerumCreatinineSequenceByQuantity(enc)
                .Where(ltp => ltp != creatinineTest && ltp.StartsBeforeStart(creatinineTest))
                .FirstOrDefault();

        /// <summary>
        /// Same value-order search, limited by the StartsBeforeStart arguments to results starting
        /// up to 7 days before the test, with abutting allowed.
        /// </summary>
        public ResultActivityRef LowestSerumCreatinineWithin7DaysPrior(EncounterRef enc, ResultActivityRef creatinineTest) =>
            SerumCreatinineSequenceByQuantity(enc)
                .Where(ltp => ltp != creatinineTest && ltp.StartsBeforeStart(creatinineTest, TemporalUnit.Day, TemporalBound.High, 7, allowAbutting: true))
                .FirstOrDefault();

        /// <summary>
        /// Uses 0.9 as the divisor and has no extra factor. Example: creatinine 1.8 at age 60 gives
        /// A = 1, B = 2^-1.2 ≈ 0.435, C ≈ 0.689, so eGFR ≈ 142 × 0.435 × 0.689 ≈ 42.6, which is
        /// below 60.
        /// </summary>
        public double MaleeGFR(EncounterRef enc)
        {
            if (PatientIsMale)
            {
                var indexCreatinineResult = IndexCreatinine(enc);
                if (indexCreatinineResult == null)
                {
                    return 0d;
                }

                var SCr = indexCreatinineResult.Result.Value.ToDouble();
                var A = Math.Pow(Math.Min(SCr / 0.9, 1), -0.302);
                var B = Math.Pow(Math.Max(SCr / 0.9, 1), -1.200);
                var C = Math.Pow(0.9938, _patient.AgeAtStart(enc));
                var eGFR = 142.0d * A * B * C;
                return eGFR;
            }
            else
            {
                return 0d;
            }
        }

        public bool POA_NoOrUnableToDetermine(EncounterDiagnosisRef diag) => PresentOnAdmission_NoUnableToDetermine.Contains(diag.PresentOnAdmission);

        public bool POA_YesOrUnableToDetermine(EncounterDiagnosisRef diag) => PresentOnAdmission_YesOrUnableToDetermine.Contains(diag.PresentOnAdmission);

        /// <summary>
        /// Filled on the first request for a stay and then reused. Because it filters the in-period
        /// list, results outside the measurement period never enter it.
        /// </summary>
        public List<ResultActivityRef> SerumCreatinineSequencebyTime(EncounterRef enc) =>
            _serumCreatinineSequencebyTime.TryGetValue(enc, out List<ResultActivityRef> result)
                ? result
                : _serumCreatinineSequencebyTime[enc] = new List<ResultActivityRef>(
                    CreatinineResultsInPeriodChronological
                        .Where(ltp => ltp.StartsDuring(_patient.HospitalizationWithObservation(enc))));

        /// <summary>
        /// A result counts only if it starts from hour 48 to day 30 after the hospitalization
        /// starts, is above the sex-based normal level, and is at least 1.5 times the lowest result
        /// from the 7 days before it. Example for a male: 1.5 with a prior lowest of 0.9 passes,
        /// since 1.5 &gt; 1.18 and 1.5 &gt;= 1.35.
        /// </summary>
        private List<EncounterRef> _buildEncounterWith1_5TimesSerumCreatinineIncrease()
        {
            var result = new List<EncounterRef>();
            result.AddRange(EncounterWithCreatinineAndWithoutObstetricalConditions
                .Select(enc => new { enc, hospitalization = _patient.HospitalizationWithObservation(enc) })
                .Select(a => new { a, creatinineChronological = SerumCreatinineSequencebyTime(a.enc) })
                .Select(a => new { a, highTestTimeRange = new DateRangeRef(a.a.hospitalization.EffectiveTime.Low.AddHours(48), a.a.hospitalization.EffectiveTime.Low.AddDays(30)) })
                .Where(a => a.a.creatinineChronological.Any(creatinineTest =>
                {
                    if (!creatinineTest.StartsDuring(a.highTestTimeRange))
                    {
                        return false;
                    }

                    var creatinineValue = creatinineTest.Result.Value.ToDouble();
                    if (creatinineValue <= SerumCreatinineNormal)
                    {
                        return false;
                    }

                    // The lowest value comes from the value-sorted list for the stay, which is not
                    // limited to the period; without one, the result cannot count.
                    var lowestTest = LowestSerumCreatinineWithin7DaysPrior(a.a.a.enc, creatinineTest);
                    if (lowestTest == null)
                    {
                        return false;
                    }

                    return creatinineValue >= lowestTest.Result.Value.ToDouble() * 1.5;
                }))
                .Select(a => a.a.a.enc));
            return result;
        }

        /// <summary>
        /// Starts from the 1.5-times stays, so every stay here is also a 1.5-times stay. Each
        /// lowest earlier result in the stay counts, with no 7-day limit. Example for a female: 1.8
        /// against a prior lowest of 0.85 passes, since 1.8 &gt; 1.02 and 1.8 &gt;= 1.7.
        /// </summary>
        private List<EncounterRef> _buildEncounterWith2TimesSerumCreatinineIncrease()
        {
            var result = new List<EncounterRef>();
            result.AddRange(EncounterWith1_5TimesSerumCreatinineIncrease
                .Select(enc => new { enc, hospitalization = _patient.HospitalizationWithObservation(enc) })
                .Select(a => new { a, creatinineChronological = SerumCreatinineSequencebyTime(a.enc) })
                .Select(a => new { a, highTestTimeRange = new DateRangeRef(a.a.hospitalization.EffectiveTime.Low.AddHours(48), a.a.hospitalization.EffectiveTime.Low.AddDays(30)) })
                .Where(a => a.a.creatinineChronological.Any(creatinineTest =>
                {
                    if (!creatinineTest.StartsDuring(a.highTestTimeRange))
                    {
                        return false;
                    }

                    var creatinineValue = creatinineTest.Result.Value.ToDouble();
                    if (creatinineValue <= SerumCreatinineNormal)
                    {
                        return false;
                    }

                    var lowestTest = LowestSerumCreatininePrior(a.a.a.enc, creatinineTest);
                    if (lowestTest == null)
                    {
                        return false;
                    }

                    return creatinineValue >= lowestTest.Result.Value.ToDouble() * 2;
                }))
                .Select(a => a.a.a.enc));
            return result;
        }

        /// <summary>
        /// Materialized into a list so that GetOrBuild stores a fixed set instead of a deferred
        /// query.
        /// </summary>
        private List<EncounterRef> _buildEncounterWithCreatinineAndWithoutObstetricalConditions()
        {
            var result = new List<EncounterRef>();
            result.AddRange(InpatientEncounterWithCreatinine
                .Where(enc => !enc.Diagnosis.Any(d => d.HasActivity(Diagnosis_ObstetricalOrPregnancyRelatedConditions))));
            return result;
        }

        /// <summary>
        /// The index is each result in the first 24 hours equal to the 24-hour lowest, and a later
        /// result in the first 48 hours must exceed it by more than 0.299. Example: 1.2 at hour 2,
        /// 0.9 at hour 10, 1.25 at hour 30 gives lowest 0.9 and a rise of 0.35, so the stay
        /// qualifies. With no result in 24 hours, lowestValue is NaN, which equals nothing, so the
        /// stay drops out.
        /// </summary>
        private List<EncounterRef> _buildIncreaseOf0_3OrMoreUsingLowestCreatinineWithin24Hours()
        {
            var result = new List<EncounterRef>();
            result.AddRange(EncounterWithCreatinineAndWithoutObstetricalConditions
                .Select(enc => new { enc, hospitalization = _patient.HospitalizationWithObservation(enc) })
                .Select(a => new { a, first24Hours = new DateRangeRef(a.hospitalization.EffectiveTime.Low, a.hospitalization.EffectiveTime.Low.AddHours(24)) })
                .Select(a => new { a, first48Hours = new DateRangeRef(a.a.hospitalization.EffectiveTime.Low, a.a.hospitalization.EffectiveTime.Low.AddHours(48)) })
                .Select(a => new { a, lowestValue = LowestSerumCreatinineIn24Hours(a.a.a.enc)?.Result.Value.ToDouble() ?? double.NaN })
                .Select(a => new { a, creatinineChronological = SerumCreatinineSequencebyTime(a.a.a.a.enc) })
                .Where(a => a.creatinineChronological.Any(index => index.Result.Value.ToDouble() == a.a.lowestValue && index.StartsDuring(a.a.a.a.a.hospitalization) && index.StartsDuring(a.a.a.a.first24Hours) && a.creatinineChronological.Any(subsequent =>
                    subsequent.StartsAfterStart(index) && subsequent.StartsDuring(a.a.a.a.a.hospitalization) && subsequent.StartsDuring(a.a.a.first48Hours)
                            && index.StartsDuring(new DateRangeRef(a.a.a.a.a.hospitalization.EffectiveTime.Low, subsequent.EffectiveTime.Low))
                            && (subsequent.Result.Value.ToDouble() - a.a.lowestValue > 0.299))))
                .Select(a => a.a.a.a.a.enc));
            return result;
        }

        /// <summary>
        /// Filled on the first request for a stay. It keeps results from the all-dates value list
        /// that start during the stay's hospitalization, so the lowest-prior lookups may use
        /// results from outside the period.
        /// </summary>
        private List<ResultActivityRef> SerumCreatinineSequenceByQuantity(EncounterRef enc) =>
            _serumCreatinineSequenceByQuantity.TryGetValue(enc, out List<ResultActivityRef> result)
                ? result
                : _serumCreatinineSequenceByQuantity[enc] = new List<ResultActivityRef>(
                    SerumCreatinineSequenceByQuantityAllEncounters
                    .Where(sc => sc.StartsDuring(_patient.HospitalizationWithObservation(enc))));
    }
}
