/*
 * Runs one measure per test over synthetic patients and takes the first population set's
 * LogicResultAggregate. Besides the five counts, tests can read strata and observation results
 * from it. In the episode-based measures, counts are of encounters or stays rather than patients,
 * so one patient with two depression visits counts twice. WithDiagnosis changes encounters in
 * place after building, and MedicationAdministered adds administrations that the chained builder
 * methods lack.
 */
using Cqm.Core;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Extractor.Tests.Builders;
using Microsoft.Extensions.DependencyInjection;
using static Extractor.Tests.MeasuresEngineTests;
using static Extractor.Tests.Builders.MeasureRun;

namespace Extractor.Tests;

/// <summary>
/// The newest version of each EP measure from CMS156 to CMS871, through the engine the start
/// registers: one patient (or encounter) that meets the numerator and one that does not or is
/// excluded, with the rules the populations rest on.
/// </summary>
public class Ep2MeasureTests
{
    const string OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    const string Inpatient = "2.16.840.1.113883.3.666.5.307";
    const string MajorDepressiveDisorder = "2.16.840.1.113883.3.526.3.1491";
    /// <summary>
    /// Unlike the other constants, this is a bare code rather than a dotted OID.
    /// </summary>
    const string SuicideRiskAssessment = "225337009";
    const string Glucose = "2.16.840.1.113762.1.4.1248.34";
    static readonly DateTime Visit = new(2024, 3, 1, 9, 0, 0);

    /// <summary>
    /// Same as in the other measure tests: a female patient with one 30-minute encounter at Visit.
    /// </summary>
    static CatBuilder Patient(string id, DateTime birth, string encounter = OfficeVisit)
        => new CatBuilder(birth, "F", id).Encounter(encounter, Visit, Visit.AddMinutes(30));

    /// <summary>
    /// Adds a medication entry with the ...3.42 template at the given time, with no end time and no
    /// further changes.
    /// </summary>
    static CatBuilder MedicationAdministered(CatBuilder b, string code, DateTime at)
        => b.Add(b.Root.Medications, "2.16.840.1.113883.10.20.24.3.42", code, at, null, null);

    /// <summary>
    /// Appends a rank-1 encounter diagnosis with no effective time to an encounter that is already
    /// built.
    /// </summary>
    static void WithDiagnosis(EncounterRef enc, string code)
        => enc.Diagnosis.Add(new EncounterDiagnosisRef { ActivityCode = CatBuilder.Code(code), Rank = 1 });

    /// <summary>
    /// Compute returns one aggregate per population set; only the first is kept.
    /// </summary>
    static async Task<LogicResultAggregate> Aggregate(string measure, params CatBuilder[] patients)
        => (await Compute(measure, patients))[0];

    [Fact]
    public async Task CMS156v13_a_high_risk_medication_ordered_on_two_days_meets_and_twice_on_one_day_does_not()
    {
        const string antihistamine = "2.16.840.1.113883.3.464.1003.1043";
        // "two-days" has orders on 1 February and 1 May, while "one-day" has two orders on 1
        // February at 09:00 and 15:00.
        var twoDays = Patient("two-days", new DateTime(1950, 1, 1)).MedicationOrder(antihistamine, new DateTime(2024, 2, 1)).MedicationOrder(antihistamine, new DateTime(2024, 5, 1));
        var oneDay = Patient("one-day", new DateTime(1950, 1, 1)).MedicationOrder(antihistamine, new DateTime(2024, 2, 1, 9, 0, 0)).MedicationOrder(antihistamine, new DateTime(2024, 2, 1, 15, 0, 0));
        Assert.Equal((2u, 2u, 0u, 1u, 0u), Counts(await Aggregate("CMS156v13", twoDays, oneDay)));
    }

    [Fact]
    public async Task CMS159v13_phq9_below_5_a_year_after_the_index_score_meets_and_strata_follow_the_age_at_the_index()
    {
        const string contact = "2.16.840.1.113762.1.4.1080.5", phq9 = "2.16.840.1.113883.3.67.1.101.1.263";
        var index = new DateTime(2023, 3, 1, 9, 0, 0);
        // Does not use Patient: the only encounter is the contact at the index date (1 March
        // 2023). The index PHQ-9 is 15 and the follow-up comes exactly a year later.
        CatBuilder Depressed(string id, DateTime birth, string followUp) => new CatBuilder(birth, "F", id)
            .Diagnosis("2.16.840.1.113883.3.67.1.101.3.2444", new DateTime(2023, 1, 1))
            .Encounter(contact, index, index.AddMinutes(30))
            .Assessment(phq9, index.AddMinutes(10), CatBuilder.Value("15"))
            .Assessment(phq9, new DateTime(2024, 3, 1), CatBuilder.Value(followUp));
        // "teen" is born in 2009, so it is 14 at the index date but 15 at the follow-up.
        var aggregate = await Aggregate("CMS159v13", Depressed("remitted", new DateTime(1980, 1, 1), "3"), Depressed("teen", new DateTime(2009, 1, 1), "4"), Depressed("still", new DateTime(1980, 1, 1), "8"));
        // The follow-ups of 3 and 4 are below 5 and meet; 8 does not.
        Assert.Equal((3u, 3u, 0u, 2u, 0u), Counts(aggregate));
        // Stratum 1 holds "teen" (1 patient, 1 meeting) and Stratum 2 holds the two adults (2
        // patients, 1 meeting). A null Numerator is read as 0.
        Assert.Equal(new[] { ("Stratum 1", 1u, 1u), ("Stratum 2", 2u, 1u) },
            aggregate.StratumAggregates.Select(s => (s.Name, s.PatientPopulation.Count, s.Numerator?.Count ?? 0u)));
    }

    [Fact]
    public async Task CMS160v7_phq9_score_in_september_to_december_meets_for_a_depression_visit_then()
    {
        CatBuilder Visited(string id) => new CatBuilder(new DateTime(1980, 1, 1), "F", id)
            .Diagnosis("2.16.840.1.113883.3.67.1.101.1.254", new DateTime(2024, 1, 1))
            .Encounter("2.16.840.1.113762.1.4.1080.5", new DateTime(2024, 10, 1, 9, 0, 0), new DateTime(2024, 10, 1, 9, 30, 0));
        // The score is taken at 09:10, inside the 1 October visit.
        var scored = Visited("scored").Assessment("44261-6", new DateTime(2024, 10, 1, 9, 10, 0), CatBuilder.Value("7"));
        Assert.Equal((2u, 2u, 0u, 1u, 0u), Counts(await Aggregate("CMS160v7", scored, Visited("unscored"))));
    }

    [Fact]
    public async Task CMS161v11_counts_depression_encounters_and_those_with_a_suicide_risk_assessment()
    {
        // 200 days after Visit is 17 September 2024.
        var later = Visit.AddDays(200);
        var patient = Patient("mdd", new DateTime(1980, 1, 1)).InterventionPerformed(SuicideRiskAssessment, Visit.AddMinutes(10))
            .Encounter(OfficeVisit, later, later.AddMinutes(30));
        // Runs after the second encounter is added, so both encounters get the depression
        // diagnosis.
        patient.Root.Encounters.ForEach(e => WithDiagnosis(e, MajorDepressiveDisorder));
        // One patient gives two encounters in IPP and DENOM, and only the first, which has the
        // assessment, meets.
        Assert.Equal((2u, 2u, 0u, 1u, 0u), Counts(await Aggregate("CMS161v11", patient)));
    }

    [Fact]
    public async Task CMS165v13_the_most_recent_reading_day_outside_inpatient_stays_decides_control()
    {
        const string hypertension = "2.16.840.1.113883.3.464.1003.104.12.1011";
        // Records systolic and diastolic as two exams at the same instant, forming one reading.
        CatBuilder Reading(CatBuilder b, DateTime at, string systolic, string diastolic)
            => b.PhysicalExam("8480-6", at, CatBuilder.Value(systolic)).PhysicalExam("8462-4", at, CatBuilder.Value(diastolic));
        var controlled = Reading(Patient("controlled", new DateTime(1970, 1, 1)).Diagnosis(hypertension, new DateTime(2020, 1, 1)), Visit.AddMinutes(10), "130", "80");
        var later = new DateTime(2024, 6, 1, 9, 0, 0);
        // Readings are 130/80 in March and 150/95 in June, with 120/70 on 2 July inside the
        // inpatient stay of 1 to 3 July.
        var uncontrolled = Patient("uncontrolled", new DateTime(1970, 1, 1)).Diagnosis(hypertension, new DateTime(2020, 1, 1)).Encounter(OfficeVisit, later, later.AddMinutes(30))
            .Encounter(Inpatient, new DateTime(2024, 7, 1), new DateTime(2024, 7, 3));
        // Because the July reading lies in the inpatient stay, the June 150/95 day decides and
        // this patient is uncontrolled.
        Reading(Reading(Reading(uncontrolled, Visit.AddMinutes(10), "130", "80"), later.AddMinutes(10), "150", "95"), new DateTime(2024, 7, 2), "120", "70");
        Assert.Equal((2u, 2u, 0u, 1u, 0u), Counts(await Aggregate("CMS165v13", controlled, uncontrolled)));

        // v11 reads authored readings in mm[Hg]: the last day's lowest decides, not a lower reading of an earlier day.
        CatBuilder Authored(CatBuilder b, DateTime at, string systolic, string diastolic)
        {
            // Adds each reading as a physical exam with an author date and a PQ result in mm[Hg],
            // rather than through PhysicalExam.
            foreach (var (code, value) in new[] { ("8480-6", systolic), ("8462-4", diastolic) })
                b.Add<PhysicalExamPerformedRef>(b.Root.PhysicalExamsPerformed, "2.16.840.1.113883.10.20.24.3.59", code, at, null, p => { p.AuthorDate = at; p.Result = new ResultRef { ResultType = "PQ", Value = value, Unit = "mm[Hg]" }; });
            return b;
        }
        // Readings are 110/70 in March and 130/80 in June; the June day decides.
        var lowerBefore = Authored(Authored(Patient("lower-before", new DateTime(1970, 1, 1)).Diagnosis(hypertension, new DateTime(2020, 1, 1))
            .Encounter(OfficeVisit, later, later.AddMinutes(30)), Visit.AddMinutes(10), "110", "70"), later.AddMinutes(10), "130", "80");
        Assert.Equal((1u, 1u, 0u, 1u, 0u), Counts(await Aggregate("CMS165v11", lowerBefore)));
    }

    [Fact]
    public async Task CMS177v13_counts_each_depression_visit_of_a_child_as_its_own_case()
    {
        var later = Visit.AddMonths(2);
        // A second visit two months later holds the assessment, 10 minutes after that visit
        // starts.
        var child = Patient("child", new DateTime(2014, 1, 1)).Encounter(OfficeVisit, later, later.AddMinutes(30)).InterventionPerformed(SuicideRiskAssessment, later.AddMinutes(10));
        child.Root.Encounters.ForEach(e => WithDiagnosis(e, MajorDepressiveDisorder));
        // Both visits are cases, and only the second has the assessment: (2,2,0,1,0).
        Assert.Equal((2u, 2u, 0u, 1u, 0u), Counts(await Aggregate("CMS177v13", child)));
    }

    [Fact]
    public async Task CMS347v8_statin_order_meets_and_discharge_to_hospice_is_an_exception()
    {
        CatBuilder Ascvd(string id) => Patient(id, new DateTime(1970, 1, 1)).Diagnosis("2.16.840.1.113762.1.4.1108.101", new DateTime(2020, 1, 1));
        var treated = Ascvd("treated").MedicationOrder("2.16.840.1.113883.3.526.3.1575", new DateTime(2024, 4, 1));
        // A 1 to 5 May inpatient stay with a discharge code set on the encounter.
        var hospice = Ascvd("hospice").Encounter(Inpatient, new DateTime(2024, 5, 1), new DateTime(2024, 5, 5),
            e => e.DischargeCode = CatBuilder.Code("428361000124107"));
        // "treated" meets, "hospice" is the exception and "untreated" does neither: (3,3,0,1,1).
        Assert.Equal((3u, 3u, 0u, 1u, 1u), Counts(await Aggregate("CMS347v8", treated, hospice, Ascvd("untreated"))));
    }

    [Fact]
    public async Task CMS349v7_hiv_test_as_an_adult_meets_and_an_earlier_hiv_diagnosis_excludes()
    {
        // The test is in June 2020, when the patient is 40.
        var tested = Patient("tested", new DateTime(1980, 1, 1)).Lab("75622-1", new DateTime(2020, 6, 1));
        // The diagnosis is from 2019, before the measurement period.
        var positive = Patient("positive", new DateTime(1980, 1, 1)).Diagnosis("2.16.840.1.113883.3.464.1003.120.12.1003", new DateTime(2019, 1, 1));
        Assert.Equal((2u, 2u, 1u, 1u, 0u), Counts(await Aggregate("CMS349v7", tested, positive)));
    }

    [Fact]
    public async Task CMS816v2_low_glucose_after_the_antidote_meets_and_the_stay_reaches_back_to_the_emergency_visit()
    {
        const string antidote = "2.16.840.1.113762.1.4.1196.393";
        var admitted = new DateTime(2024, 3, 1, 10, 0, 0);
        // Given in the emergency visit that ends 30 minutes before the inpatient stay starts.
        var fromEd = new CatBuilder(new DateTime(1960, 1, 1), "F", "from-ed")
            .Encounter("2.16.840.1.113883.3.117.1.7.1.292", admitted.AddHours(-2), admitted.AddMinutes(-30))
            .Encounter(Inpatient, admitted, admitted.AddDays(4))
            .Lab(Glucose, admitted.AddMinutes(-85), CatBuilder.Value("35"));
        MedicationAdministered(fromEd, antidote, admitted.AddMinutes(-90));
        // The antidote is given at 14:00 and the glucose of 60 comes at 15:00.
        var mild = new CatBuilder(new DateTime(1960, 1, 1), "F", "mild").Encounter(Inpatient, admitted, admitted.AddDays(4))
            .Lab(Glucose, admitted.AddHours(5), CatBuilder.Value("60"));
        MedicationAdministered(mild, antidote, admitted.AddHours(4));
        // Only "from-ed" meets, so the stay is joined to the emergency visit.
        Assert.Equal((2u, 2u, 0u, 1u, 0u), Counts(await Aggregate("CMS816v2", fromEd, mild)));
    }

    [Fact]
    public async Task CMS871v2_sums_stay_days_and_severe_hyperglycemic_days_and_excludes_a_stay_starting_above_1000()
    {
        var admitted = new DateTime(2024, 3, 1, 8, 0, 0);
        // Each stay lasts four days and two hours, with one glucose lab at the given time.
        CatBuilder Diabetic(string id, string glucose, DateTime at) => new CatBuilder(new DateTime(1960, 1, 1), "F", id)
            .Diagnosis("2.16.840.1.113883.3.464.1003.103.12.1001", new DateTime(2015, 1, 1))
            .Encounter(Inpatient, admitted, admitted.AddDays(4).AddHours(2))
            .Lab(Glucose, at, CatBuilder.Value(glucose));
        // Glucose 350 on the third day, 120 on the third day, and 1200 one hour after admission
        // for the excluded stay.
        var aggregate = await Aggregate("CMS871v2",
            Diabetic("severe", "350", admitted.AddDays(2).AddHours(4)), Diabetic("normal", "120", admitted.AddDays(2)), Diabetic("excluded", "1200", admitted.AddHours(1)));
        // The excluded stay still counts in IPP and DENOM.
        Assert.Equal((3u, 3u, 1u, 1u), (aggregate.PatientPopulation.Count, aggregate.Denominator.Count, aggregate.DenominatorExclusion.Count, aggregate.Numerator.Count));
        // The floats are compared exactly: stay-day observations sum to 6 and severe-day
        // observations to 1.
        Assert.Equal((6f, 1f), (aggregate.MeasureDenomObservationResult, aggregate.MeasureNumerObservationResult));
    }
}
