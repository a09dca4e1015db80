/*
 * Measure tests that build patients with CatBuilder, each with a 30-minute visit at Visit, and run
 * one measure through the test host's engine over 2024. Most tests compare the first population
 * set's counts as the tuple IPP, DENOM, DENEX, NUMER, DENEXCEP. They pair a patient who should
 * reach the numerator with one who should not or who is excluded.
 */
using Cqm.Core;
using Cqm.Models.Core;
using Extractor.Tests.Builders;
using Microsoft.Extensions.DependencyInjection;
using static Extractor.Tests.MeasuresEngineTests;
using static Extractor.Tests.Builders.MeasureRun;

namespace Extractor.Tests;

/// <summary>
/// The newest version of each EP measure brought in, through the engine the start registers: one
/// patient who meets the numerator and one who does not or is excluded. CMS122v12 is covered by
/// MeasuresEngineTests.
/// </summary>
public class EpMeasureTests
{
    /// <summary>
    /// The default encounter value set; a test whose measure counts a different kind of encounter
    /// passes its own.
    /// </summary>
    const string OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    /// <summary>
    /// Each patient's first encounter starts here and lasts 30 minutes; assessments, exams and
    /// other entries are placed relative to it.
    /// </summary>
    static readonly DateTime Visit = new(2024, 3, 1, 9, 0, 0);

    static CatBuilder Patient(string id, DateTime birth, string encounter = OfficeVisit, string gender = "F")
        => new CatBuilder(birth, gender, id).Encounter(encounter, Visit, Visit.AddMinutes(30));

    /// <summary>Counts of the measure's first population set: IPP, DENOM, DENEX, NUMER, DENEXCEP.</summary>
    static async Task<(uint, uint, uint, uint, uint)> Populations(string measure, params CatBuilder[] patients)
        => Counts(await Aggregate(measure, patients));

    /// <summary>
    /// Takes the measure's first population set; the CMS130v13 test also reads that set's strata.
    /// </summary>
    static async Task<LogicResultAggregate> Aggregate(string measure, CatBuilder[] patients)
        => (await Compute(measure, patients))[0];

    [Fact]
    public async Task CMS2v14_negative_adult_screening_before_the_visit_meets_the_numerator()
    {
        const string encounter = "2.16.840.1.113883.3.600.1916";
        // The assessment comes 10 days before the visit with a coded result. The unscreened
        // patient has only the visit, so both are in IPP and DENOM and only one is in NUMER.
        var screened = Patient("screened", new DateTime(1980, 1, 1), encounter)
            .Assessment("73832-8", Visit.AddDays(-10), CatBuilder.Coded("428171000124102"));
        Assert.Equal((2u, 2u, 0u, 1u, 0u), await Populations("CMS2v14", screened, Patient("unscreened", new DateTime(1980, 1, 1), encounter)));
    }

    [Fact]
    public async Task CMS22v13_counts_visits_normal_readings_meet_and_hypertension_excludes()
    {
        const string encounter = "2.16.840.1.113883.3.600.1920";
        // A second visit three months later gives this patient two visits. With the hypertensive
        // patient's single visit that makes the three counted in IPP and DENOM, so this measure
        // counts visits, not patients.
        var normal = Patient("normal", new DateTime(1984, 1, 1), encounter).Encounter(encounter, Visit.AddMonths(3), Visit.AddMonths(3).AddMinutes(30));
        foreach (var day in new[] { Visit, Visit.AddMonths(3) })
        {
            // Each visit gets its own pair of readings 10 minutes in, so both of this patient's
            // visits count toward NUMER 2.
            normal.PhysicalExam("8480-6", day.AddMinutes(10), CatBuilder.Value("110")).PhysicalExam("8462-4", day.AddMinutes(10), CatBuilder.Value("70"));
        }
        // A diagnosis with no end stays ongoing (see CatBuilder), so it covers the visit and gives
        // DENEX 1.
        var hypertensive = Patient("hypertensive", new DateTime(1984, 1, 1), encounter).Diagnosis("2.16.840.1.113883.3.600.263", new DateTime(2023, 1, 1));
        Assert.Equal((3u, 3u, 1u, 2u, 0u), await Populations("CMS22v13", normal, hypertensive));
    }

    [Fact]
    public async Task CMS50v13_consultant_report_on_the_first_referral_closes_the_loop()
    {
        CatBuilder Referred(string id)
        {
            var b = Patient(id, new DateTime(1980, 1, 1));
            // The referral's SourceId is set to a known value so that the communication below can
            // point back to it.
            return b.Add(b.Root.ResultActivities, "2.16.840.1.113883.10.20.24.3.31", "2.16.840.1.113883.3.464.1003.101.12.1046", new DateTime(2024, 2, 1), null, r => r.SourceId = "ref-" + id);
        }
        var closed = Referred("closed");
        // FullfilmentReferenceId names the closed patient's referral. The open patient has a
        // referral but no communication, so NUMER is 1 of 2.
        closed.Add(closed.Root.Communications, "2.16.840.1.113883.10.20.24.3.156", "2.16.840.1.113883.3.464.1003.121.12.1006", new DateTime(2024, 4, 1), null, c => c.FullfilmentReferenceId = "ref-closed");
        Assert.Equal((2u, 2u, 0u, 1u, 0u), await Populations("CMS50v13", closed, Referred("open")));
    }

    [Fact]
    public async Task CMS69v13_normal_bmi_meets_and_high_bmi_without_follow_up_does_not()
    {
        const string encounter = "2.16.840.1.113883.3.600.1.1751";
        var normal = Patient("normal", new DateTime(1980, 1, 1), encounter).PhysicalExam("39156-5", Visit.AddMinutes(5), CatBuilder.Value("22"));
        // Same exam code as the patient above and no follow-up entry; only the value differs, 30
        // instead of 22.
        var high = Patient("high", new DateTime(1980, 1, 1), encounter).PhysicalExam("39156-5", Visit.AddMinutes(5), CatBuilder.Value("30"));
        Assert.Equal((2u, 2u, 0u, 1u, 0u), await Populations("CMS69v13", normal, high));
    }

    [Fact]
    public async Task CMS117v13_every_vaccine_group_met_by_its_inclusion_condition()
    {
        // The patients are born exactly two years before Visit.
        var birth = new DateTime(2022, 3, 1);
        var covered = Patient("covered", birth);
        foreach (var anaphylaxis in new[] { "2.16.840.1.113883.3.464.1003.199.12.1031", "471311000124103", "428321000124101", "433621000124101", "471361000124100",
                     "471331000124109", "471141000124102", "471321000124106", "428331000124103", "471341000124104" })
        {
            // Every code in the list is added as a diagnosis three months after birth. The covered
            // patient has all of them, while the uncovered patient has only the visit, giving
            // NUMER 1 of 2.
            covered.Diagnosis(anaphylaxis, birth.AddMonths(3));
        }
        Assert.Equal((2u, 2u, 0u, 1u, 0u), await Populations("CMS117v13", covered, Patient("uncovered", birth)));
    }

    [Fact]
    public async Task CMS124v12_pap_test_meets_and_hysterectomy_excludes()
    {
        var tested = Patient("tested", new DateTime(1980, 1, 1)).Lab("2.16.840.1.113883.3.464.1003.108.12.1017", new DateTime(2023, 5, 1), CatBuilder.Value("1"));
        // This patient has the same lab as the tested patient. NUMER stays 1 while DENEX is 1, so
        // the earlier procedure excludes this patient ahead of the numerator.
        var hysterectomy = Patient("hysterectomy", new DateTime(1980, 1, 1)).Procedure("2.16.840.1.113883.3.464.1003.198.12.1014", new DateTime(2010, 5, 1))
            .Lab("2.16.840.1.113883.3.464.1003.108.12.1017", new DateTime(2023, 5, 1), CatBuilder.Value("1"));
        Assert.Equal((2u, 2u, 1u, 1u, 0u), await Populations("CMS124v12", tested, hysterectomy));
    }

    [Fact]
    public async Task CMS125v13_mammography_from_october_two_years_back_meets_and_both_sides_mastectomy_excludes()
    {
        const string mammography = "2.16.840.1.113883.3.464.1003.108.12.1018";
        var recent = Patient("recent", new DateTime(1960, 6, 1)).DiagnosticStudy(mammography, new DateTime(2022, 10, 1));
        // One day earlier than the recent patient's study. The expected NUMER 1 shows the first
        // date falls inside the lookback window and this one falls outside it.
        var old = Patient("old", new DateTime(1960, 6, 1)).DiagnosticStudy(mammography, new DateTime(2022, 9, 30));
        var oneSide = Patient("oneSide", new DateTime(1960, 6, 1)).Procedure("2.16.840.1.113883.3.464.1003.198.12.1133", new DateTime(2015, 1, 1));
        // Only this patient, with both procedures, is excluded. The oneSide patient stays in DENOM
        // without reaching NUMER, giving DENEX 1 of 4.
        var bothSides = Patient("bothSides", new DateTime(1960, 6, 1)).Procedure("2.16.840.1.113883.3.464.1003.198.12.1133", new DateTime(2015, 1, 1))
            .Procedure("2.16.840.1.113883.3.464.1003.198.12.1134", new DateTime(2016, 1, 1));
        Assert.Equal((4u, 4u, 1u, 1u, 0u), await Populations("CMS125v13", recent, old, oneSide, bothSides));
    }

    [Fact]
    public async Task CMS127v12_vaccine_meets_and_hospice_excludes_before_the_numerator()
    {
        const string vaccine = "2.16.840.1.113883.3.464.1003.1161";
        var vaccinated = Patient("vaccinated", new DateTime(1950, 1, 1)).Immunization(vaccine, new DateTime(2015, 1, 1));
        // Has the same immunization as the vaccinated patient plus an encounter in mid-2024. NUMER
        // 1 with DENEX 1 means the exclusion wins over the vaccine.
        var hospice = Patient("hospice", new DateTime(1950, 1, 1)).Immunization(vaccine, new DateTime(2015, 1, 1))
            .Encounter("2.16.840.1.113883.3.464.1003.1003", new DateTime(2024, 6, 1), new DateTime(2024, 7, 1));
        Assert.Equal((2u, 2u, 1u, 1u, 0u), await Populations("CMS127v12", vaccinated, hospice));
    }

    [Fact]
    public async Task CMS130v13_colonoscopy_meets_and_the_age_strata_split_the_population()
    {
        var screened = Patient("screened", new DateTime(1970, 1, 1)).Procedure("2.16.840.1.113883.3.464.1003.108.12.1020", new DateTime(2020, 5, 1));
        // At the start of 2024 the screened patient is 54 and the young patient 47. The expected
        // strata put the young patient in Stratum 1, outside NUMER, and the screened patient in
        // Stratum 2.
        var aggregate = await Aggregate("CMS130v13", new[] { screened, Patient("young", new DateTime(1977, 1, 1)) });
        Assert.Equal((2u, 2u, 1u), (aggregate.PatientPopulation.Count, aggregate.Denominator.Count, aggregate.Numerator.Count));
        // A stratum whose Numerator is null counts as 0, so a stratum nobody meets still compares.
        Assert.Equal(new[] { ("Stratum 1", 1u, 0u), ("Stratum 2", 1u, 1u) },
            aggregate.StratumAggregates.Select(s => (s.Name, s.PatientPopulation.Count, s.Numerator?.Count ?? 0u)));
    }
}
