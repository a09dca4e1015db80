/*
 * Builds synthetic patients with CatBuilder and runs a named measure through Compute. Each patient
 * gets one encounter at the shared Visit time, and diagnoses, exams, labs, medications and
 * interventions are layered on. Populations maps every returned population set through Counts to
 * an ordered tuple (IPP, DENOM, DENEX, NUMER, DENEXCEP). Assertions that index [0] check only the
 * first population set, while those comparing arrays check every set in order. Some tests also run
 * an older measure version with an extra patient to show that missing or negated data changes only
 * the counts.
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
/// The newest version of the EP measures CMS131 to CMS155 through the engine the start registers
/// : patients who meet the numerator and patients who
/// do not or are excluded, with the rules the populations rest on.
/// </summary>
public class Ep131MeasureTests
{
    /// <summary>
    /// Default encounter code for Patient, so each patient built without another code has one visit
    /// of this code.
    /// </summary>
    const string OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    const string Hospice = "2.16.840.1.113883.3.464.1003.1003";
    /// <summary>
    /// Every date in the tests is relative to Visit, 09:00 on 1 March 2024; exam and assessment
    /// offsets of 5 to 15 minutes fall inside its 30-minute encounter.
    /// </summary>
    static readonly DateTime Visit = new(2024, 3, 1, 9, 0, 0);

    /// <summary>
    /// Creates a female patient with the given id and birth date and one encounter from Visit to
    /// Visit plus 30 minutes. Builder methods return the builder, so further data can be chained.
    /// </summary>
    static CatBuilder Patient(string id, DateTime birth, string encounter = OfficeVisit)
        => new CatBuilder(birth, "F", id).Encounter(encounter, Visit, Visit.AddMinutes(30));

    /// <summary>Counts of every population set: IPP, DENOM, DENEX, NUMER, DENEXCEP.</summary>
    static async Task<(uint, uint, uint, uint, uint)[]> Populations(string measure, params CatBuilder[] patients)
        => (await Compute(measure, patients)).Select(Counts).ToArray();

    /// <summary>
    /// Adds a medication entry with the ...3.41 template starting at from, then sets
    /// EffectiveTime.High to null so the medication's range has no end date.
    /// </summary>
    static CatBuilder MedicationActive(CatBuilder b, string code, DateTime from)
        => b.Add(b.Root.Medications, "2.16.840.1.113883.10.20.24.3.41", code, from, null, m => m.EffectiveTime.High = null);

    /// <summary>
    /// Adds a medication entry with the ...3.47 template whose AuthorDate equals the given date, so
    /// the order is dated by its author date.
    /// </summary>
    static CatBuilder MedicationOrdered(CatBuilder b, string code, DateTime authored)
        => b.Add(b.Root.Medications, "2.16.840.1.113883.10.20.24.3.47", code, authored, null, m => m.AuthorDate = authored);

    [Fact]
    public async Task CMS131v13_eye_exam_in_the_prior_year_meets_only_without_retinopathy_and_hospice_excludes()
    {
        // All three patients get the exam on 1 June 2023, the year before Visit, so only their
        // other data can separate them.
        const string exam = "2.16.840.1.113883.3.464.1003.115.12.1088";
        CatBuilder Diabetic(string id) => Patient(id, new DateTime(1970, 1, 1)).Diagnosis("2.16.840.1.113883.3.464.1003.103.12.1001", new DateTime(2015, 1, 1));
        var examined = Diabetic("examined").PhysicalExam(exam, new DateTime(2023, 6, 1));
        var retinopathy = Diabetic("retinopathy").PhysicalExam(exam, new DateTime(2023, 6, 1)).Diagnosis("2.16.840.1.113883.3.526.3.327", new DateTime(2020, 1, 1));
        // The hospice encounter runs June to July 2024, after the office visit but in the same
        // year.
        var hospice = Diabetic("hospice").PhysicalExam(exam, new DateTime(2023, 6, 1)).Encounter(Hospice, new DateTime(2024, 6, 1), new DateTime(2024, 7, 1));
        // Expected (3,3,1,1,0): all three are in IPP and DENOM, the hospice patient is excluded,
        // and only "examined" meets the numerator; the retinopathy diagnosis keeps that patient
        // out.
        Assert.Equal((3u, 3u, 1u, 1u, 0u), (await Populations("CMS131v13", examined, retinopathy, hospice))[0]);
    }

    [Fact]
    public async Task CMS134v10_urine_protein_test_meets_the_numerator()
    {
        CatBuilder Diabetic(string id) => Patient(id, new DateTime(1970, 1, 1)).Diagnosis("2.16.840.1.113883.3.464.1003.103.12.1001", new DateTime(2015, 1, 1));
        // A lab result of "30" on 1 May 2024 is enough; "untested" has no lab, giving (2,2,0,1,0).
        var tested = Diabetic("tested").Lab("2.16.840.1.113883.3.464.1003.109.12.1024", new DateTime(2024, 5, 1), CatBuilder.Value("30"));
        Assert.Equal((2u, 2u, 0u, 1u, 0u), (await Populations("CMS134v10", tested, Diabetic("untested")))[0]);
    }

    [Fact]
    public async Task CMS137v13_initiation_within_14_days_and_engagement_only_after_the_initiation_day()
    {
        const string sudTreatment = "2.16.840.1.113883.3.464.1003.106.12.1005";
        // Each episode has its diagnosis 10 to 20 minutes into the visit and a treatment 5 days
        // later, inside the 14-day initiation window.
        CatBuilder Episode(string id) => Patient(id, new DateTime(1990, 1, 1))
            .Diagnosis("2.16.840.1.113883.3.464.1003.106.12.1001", Visit.AddMinutes(10), Visit.AddMinutes(20))
            .InterventionPerformed(sudTreatment, Visit.AddDays(5));
        // Adds a treatment on day 20 and the telehealth visit on day 30, both after the initiation
        // on day 5.
        var engaged = Episode("engaged").InterventionPerformed(sudTreatment, Visit.AddDays(20));
        // A telehealth visit with an SUD diagnosis is a psychosocial visit.
        engaged.Encounter("2.16.840.1.113883.3.464.1003.101.12.1080", Visit.AddDays(30), Visit.AddDays(30).AddMinutes(20),
            e => e.Diagnosis.Add(new EncounterDiagnosisRef { ActivityCode = CatBuilder.Code("2.16.840.1.113883.3.464.1003.106.12.1001"), EffectiveTime = new DateRangeRef(Visit.AddDays(30)) }));
        // A long-acting administration before the initiation is no engagement.
        var initiated = Episode("initiated").Procedure("2.16.840.1.113883.3.464.1003.1156", Visit.AddDays(-70));
        // The same administration 30 days before the episode is SUD history: not a new episode.
        var history = Episode("history").Procedure("2.16.840.1.113883.3.464.1003.1156", Visit.AddDays(-30));
        // An order initiates on the day it is authored, not on the day it takes effect.
        var ordered = Patient("ordered", new DateTime(1990, 1, 1))
            .Diagnosis("2.16.840.1.113883.3.464.1003.106.12.1001", Visit.AddMinutes(10), Visit.AddMinutes(20))
            .Procedure("2.16.840.1.113883.3.464.1003.1156", Visit.AddDays(20));
        // Authored on day 1 but effective on day 40, so the order initiates on day 1 and the
        // day-20 procedure falls after the initiation day.
        ordered.Add(ordered.Root.Medications, "2.16.840.1.113883.10.20.24.3.47", "2.16.840.1.113883.3.464.1003.1150", Visit.AddDays(40), null, m => m.AuthorDate = Visit.AddDays(1));
        // Set one (initiation) and set two (engagement) both have an IPP of 3 because "history" is
        // not a new episode. All 3 initiate, but only 2 engage, since the day -70 administration
        // of "initiated" comes before its initiation.
        Assert.Equal(new[] { (3u, 3u, 0u, 3u, 0u), (3u, 3u, 0u, 2u, 0u) }, await Populations("CMS137v13", engaged, initiated, history, ordered));
        // A patient with no SUD diagnosis is outside the population and does not stop the run.
        Assert.Equal((1u, 1u, 0u, 1u, 0u), (await Populations("CMS137v12", engaged, Patient("no-diagnosis", new DateTime(1990, 1, 1))))[0]);
    }

    [Fact]
    public async Task CMS138v13_screening_result_and_cessation_counseling_decide_the_three_populations()
    {
        const string screening = "2.16.840.1.113883.3.526.3.1278";
        // Passes a different encounter code to Patient and records a coded screening result 5
        // minutes into the visit; the result code is the only difference between the patients.
        CatBuilder Screened(string id, string result) => Patient(id, new DateTime(1980, 1, 1), "2.16.840.1.113883.3.526.3.1240")
            .Assessment(screening, Visit.AddMinutes(5), CatBuilder.Coded(result));
        var nonUser = Screened("non-user", "2.16.840.1.113883.3.526.3.1189");
        var counseled = Screened("counseled", "2.16.840.1.113883.3.526.3.1170").InterventionPerformed("2.16.840.1.113883.3.526.3.509", Visit.AddMinutes(10));
        var user = Screened("user", "2.16.840.1.113883.3.526.3.1170");
        // Set one: all three screened meet. Set two: the denominator holds the two patients with
        // the same result code and only the counseled one meets. Set three: two of the three meet.
        Assert.Equal(new[] { (3u, 3u, 0u, 3u, 0u), (3u, 2u, 0u, 1u, 0u), (3u, 3u, 0u, 2u, 0u) },
            await Populations("CMS138v13", nonUser, counseled, user));
    }

    [Fact]
    public async Task CMS139v13_fall_screening_in_the_period_meets_the_numerator()
    {
        // Born 1950, so the patients are 74 in 2024.
        var screened = Patient("screened", new DateTime(1950, 1, 1)).Assessment("2.16.840.1.113883.3.464.1003.118.12.1028", Visit.AddMinutes(5));
        // A screening recorded as not done does not meet the numerator.
        var notDone = Patient("not-done", new DateTime(1950, 1, 1));
        // Records the same assessment code directly with Add, with Negation set to true, which
        // marks it as not done.
        notDone.Add(notDone.Root.AssessmentPerformed, "2.16.840.1.113883.10.20.24.3.144", "2.16.840.1.113883.3.464.1003.118.12.1028", Visit.AddMinutes(5), null, a => a.Negation = true);
        // Expected (3,3,0,1,0): only "screened" meets the numerator.
        Assert.Equal((3u, 3u, 0u, 1u, 0u), (await Populations("CMS139v13", screened, Patient("unscreened", new DateTime(1950, 1, 1)), notDone))[0]);
    }

    [Fact]
    public async Task CMS144v13_beta_blocker_meets_and_two_low_heart_rates_are_an_exception()
    {
        // Adds a second office visit two months after Visit, a diagnosis from 2020 and a 2023
        // diagnostic study whose value is the ejection fraction passed in.
        CatBuilder HeartFailure(string id, string ejectionFraction) => Patient(id, new DateTime(1960, 1, 1))
            .Encounter(OfficeVisit, Visit.AddMonths(2), Visit.AddMonths(2).AddMinutes(30))
            .Diagnosis("2.16.840.1.113883.3.526.3.376", new DateTime(2020, 1, 1))
            .DiagnosticStudy("2.16.840.1.113883.3.526.3.1134", new DateTime(2023, 1, 1), CatBuilder.Value(ejectionFraction));
        // The medication starts in 2023 and has no end date, so it spans the 2024 visits.
        var treated = MedicationActive(HeartFailure("treated", "35"), "2.16.840.1.113883.3.526.3.1184", new DateTime(2023, 1, 1));
        // Two heart-rate readings of 45 and 48, taken 10 minutes apart in the same visit.
        var slow = HeartFailure("slow", "35").PhysicalExam("2.16.840.1.113883.3.526.3.1176", Visit.AddMinutes(5), CatBuilder.Value("45"))
            .PhysicalExam("2.16.840.1.113883.3.526.3.1176", Visit.AddMinutes(15), CatBuilder.Value("48"));
        // "preserved" (ejection fraction 45) stays in IPP but not DENOM, giving DENOM 2 of 3.
        // "treated" meets the numerator and "slow" is the exception.
        Assert.Equal((3u, 2u, 0u, 1u, 1u), (await Populations("CMS144v13", treated, slow, HeartFailure("preserved", "45")))[0]);
    }

    [Fact]
    public async Task CMS145v13_lvsd_and_prior_mi_populations_with_their_exceptions()
    {
        const string mi = "2.16.840.1.113883.3.526.3.403";
        CatBuilder Cad(string id) => Patient(id, new DateTime(1960, 1, 1))
            .Encounter(OfficeVisit, Visit.AddMonths(2), Visit.AddMonths(2).AddMinutes(30))
            .Diagnosis("2.16.840.1.113883.3.526.3.369", new DateTime(2020, 1, 1));
        // LVSD takes the patient out of the prior-MI population.
        var lvsd = Cad("lvsd").Diagnosis("2.16.840.1.113883.3.526.3.1090", new DateTime(2023, 1, 1)).Diagnosis(mi, new DateTime(2022, 6, 1))
            .MedicationOrder("2.16.840.1.113883.3.526.3.1184", Visit.AddMinutes(5));
        // An MI in June 2022 falls inside the three years before Visit, which reach back to March
        // 2021.
        var treated = MedicationActive(Cad("treated").Diagnosis(mi, new DateTime(2022, 6, 1)), "2.16.840.1.113883.3.526.3.1174", new DateTime(2023, 1, 1));
        // The last two heart rates of one visit below 50.
        var slow = Cad("slow").Diagnosis(mi, new DateTime(2022, 6, 1))
            .PhysicalExam("2.16.840.1.113883.3.526.3.1176", Visit.AddMinutes(5), CatBuilder.Value("45"))
            .PhysicalExam("2.16.840.1.113883.3.526.3.1176", Visit.AddMinutes(15), CatBuilder.Value("48"));
        // An atrioventricular block is no exception with a cardiac pacer in place.
        var paced = Cad("paced").Diagnosis(mi, new DateTime(2022, 6, 1)).Diagnosis("2.16.840.1.113883.3.526.3.367", new DateTime(2023, 1, 1))
            .Procedure("2.16.840.1.113762.1.4.1178.53", new DateTime(2019, 1, 1));
        // A myocardial infarction more than three years before is no prior MI.
        var oldMi = Cad("old-mi").Diagnosis(mi, new DateTime(2020, 6, 1));
        // Set one (LVSD): only "lvsd" is in DENOM and meets through its order. Set two (prior MI):
        // DENOM is 3 of 5 ("treated", "slow", "paced"), because "lvsd" leaves and the June 2020 MI
        // of "old-mi" is too old. "treated" meets and "slow" is the one exception.
        Assert.Equal(new[] { (5u, 1u, 0u, 1u, 0u), (5u, 3u, 0u, 1u, 1u) }, await Populations("CMS145v13", lvsd, treated, slow, paced, oldMi));
        // A beta-blocker not ordered, with no reason recorded, is no exception and does not stop the run.
        var unexplained = Cad("unexplained").Diagnosis("2.16.840.1.113883.3.526.3.1090", new DateTime(2023, 1, 1));
        // A negated order authored at its start time with no reason attached, recorded with the
        // ...3.47 template.
        unexplained.Add(unexplained.Root.Medications, "2.16.840.1.113883.10.20.24.3.47", "2.16.840.1.113883.3.526.3.1184", Visit.AddMinutes(5), null, m => { m.AuthorDate = Visit.AddMinutes(5); m.Negation = true; });
        // In v11 the patient stays in DENOM with no numerator or exception: (1,1,0,0,0).
        Assert.Equal((1u, 1u, 0u, 0u, 0u), (await Populations("CMS145v11", unexplained))[0]);
    }

    [Fact]
    public async Task CMS147v13_vaccine_in_the_season_window_meets_the_numerator()
    {
        // The vaccine is given on 15 October 2023, before Visit.
        var vaccinated = Patient("vaccinated", new DateTime(1980, 1, 1)).Immunization("2.16.840.1.113883.3.526.3.1254", new DateTime(2023, 10, 15));
        // "unvaccinated" stays in DENOM without meeting: (2,2,0,1,0).
        Assert.Equal((2u, 2u, 0u, 1u, 0u), (await Populations("CMS147v13", vaccinated, Patient("unvaccinated", new DateTime(1980, 1, 1))))[0]);
    }

    [Fact]
    public async Task CMS154v13_counts_visits_without_antibiotics_and_excludes_competing_diagnoses()
    {
        const string uri = "2.16.840.1.113883.3.464.1003.102.12.1022";
        // The second and third visits fall two and four months after Visit (1 May and 1 July
        // 2024).
        DateTime second = Visit.AddMonths(2), third = Visit.AddMonths(4);
        var child = Patient("child", new DateTime(2015, 1, 1))
            .Encounter(OfficeVisit, second, second.AddMinutes(30)).Encounter(OfficeVisit, third, third.AddMinutes(30))
            // Begun the day before the visit and still going: it overlaps the visit's start.
            .Diagnosis(uri, Visit.AddDays(-1), Visit.AddDays(3))
            .Diagnosis(uri, second.AddMinutes(5), second.AddDays(5))
            .Diagnosis(uri, third.AddMinutes(5), third.AddDays(5))
            .Diagnosis("2.16.840.1.113883.3.464.1003.102.12.1011", third.AddDays(1));
        // A medication order two days after the second visit, inside that visit's diagnosis range.
        MedicationOrdered(child, "2.16.840.1.113883.3.464.1003.1190", second.AddDays(2));
        // The one child yields three visit episodes. One is excluded by the other diagnosis the
        // day after the third visit, one has the medication order, and one meets: (3,3,1,1,0).
        Assert.Equal((3u, 3u, 1u, 1u, 0u), (await Populations("CMS154v13", child))[0]);
    }

    [Fact]
    public async Task CMS155v13_bmi_percentile_height_and_weight_meet_the_first_numerator_and_counseling_the_second()
    {
        // Three physical exams at the same time (values 60, 140 and 35) plus an intervention 5
        // minutes later.
        var measured = Patient("measured", new DateTime(2014, 1, 1))
            .PhysicalExam("2.16.840.1.113883.3.464.1003.121.12.1012", Visit.AddMinutes(5), CatBuilder.Value("60"))
            .PhysicalExam("2.16.840.1.113883.3.464.1003.121.12.1014", Visit.AddMinutes(5), CatBuilder.Value("140"))
            .PhysicalExam("2.16.840.1.113883.3.464.1003.121.12.1015", Visit.AddMinutes(5), CatBuilder.Value("35"))
            .InterventionPerformed("2.16.840.1.113883.3.464.1003.195.12.1003", Visit.AddMinutes(10));
        // "measured" meets the first two sets but not the third, and "unmeasured" meets none,
        // giving numerators of 1, 1 and 0.
        Assert.Equal(new[] { (2u, 2u, 0u, 1u, 0u), (2u, 2u, 0u, 1u, 0u), (2u, 2u, 0u, 0u, 0u) },
            await Populations("CMS155v13", measured, Patient("unmeasured", new DateTime(2014, 1, 1))));
        // A weight alone, with no height or BMI percentile, does not meet the first numerator.
        var weighed = Patient("weighed", new DateTime(2014, 1, 1)).PhysicalExam("2.16.840.1.113883.3.464.1003.121.12.1015", Visit.AddMinutes(5), CatBuilder.Value("35"));
        // In v10 only "measured" meets, so the weight alone of "weighed" leaves it out of the
        // numerator.
        Assert.Equal((2u, 2u, 0u, 1u, 0u), (await Populations("CMS155v10", measured, weighed))[0]);
    }
}
