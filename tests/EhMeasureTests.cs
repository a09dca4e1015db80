/*
 * Runs the hospital measures end to end through the Engine held by one shared test host, on
 * synthetic patients built with CatBuilder. Each test builds one or more patients through the
 * Stay, Administered and Discharge helpers, then calls Run or RunAll. RunAll resolves the Engine
 * from the fixture's services, computes the single named measure over calendar 2024, fails the
 * test if the engine reports errors, and returns that measure's aggregates; Run keeps only the
 * first. The fixture is shared by IClassFixture, so every test in the class uses the same host,
 * which is disposed once after the last test.
 */
using Cqm.Core;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Extractor.Tests.Builders;
using Microsoft.Extensions.DependencyInjection;
using static Extractor.Tests.Builders.MeasureRun;

namespace Extractor.Tests;

/// <summary>The program's host, built once for the hospital measure tests.</summary>
public sealed class EhHostFixture : IAsyncLifetime
{
    /// <summary>
    /// Created when the fixture is constructed; InitializeAsync does no work, so the host must be
    /// usable as soon as it exists.
    /// </summary>
    public TestHost Host { get; } = new();
    public Task InitializeAsync() => Task.CompletedTask;
    /// <summary>
    /// Disposes the shared host once, after every test in the class has run.
    /// </summary>
    public Task DisposeAsync() => Host.DisposeAsync().AsTask();
}

/// <summary>
/// The hospital (EH, episode-based) measures through Engine.Compute: the newest version of each with
/// stays that meet the numerator and stays that do not or are excluded, and the hospital helpers at
/// their boundaries. Each stay is one episode, so one patient may count more than once.
/// </summary>
public class EhMeasureTests(EhHostFixture fixture) : IClassFixture<EhHostFixture>
{
    /// <summary>
    /// Together with To this spans all of calendar 2024 up to its last second, so stays that end in
    /// 2023 fall outside the period.
    /// </summary>
    static readonly DateTime From = new(2024, 1, 1);
    static readonly DateTime To = new(2024, 12, 31, 23, 59, 59);
    /// <summary>
    /// Born 1 January 1960, so 64 at the period start; used wherever a test only needs some adult.
    /// </summary>
    static readonly DateTime Adult = new(1960, 1, 1);
    /// <summary>
    /// Every date falls in 2024 on the hour, with 10:00 as the default, so D(3, 1) is 1 March 10:00
    /// and D(3, 5, 9) is 5 March 09:00.
    /// </summary>
    static DateTime D(int month, int day, int hour = 10) => new(2024, month, day, hour, 0, 0);

    /// <summary>
    /// Value set ids shared by several tests; each stay takes its encounter code and its diagnoses
    /// from these or from the test's own constants.
    /// </summary>
    const string Inpatient = "2.16.840.1.113883.3.666.5.307";
    const string NonElective = "2.16.840.1.113883.3.117.1.7.1.424";
    const string Emergency = "2.16.840.1.113883.3.117.1.7.1.292";
    const string Observation = "2.16.840.1.113762.1.4.1111.143";
    const string IschemicStroke = "2.16.840.1.113883.3.117.1.7.1.247";
    const string MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473";

    /// <summary>
    /// Returns only the first population; measures with several populations (CMS986v4, CMS1028v3)
    /// use RunAll and index the list.
    /// </summary>
    LogicResultAggregate Run(string measure, params PatientRoot[] patients) => RunAll(measure, patients)[0];

    List<LogicResultAggregate> RunAll(string measure, params PatientRoot[] patients)
    {
        // Only one measure id is passed, so Single below fails the test if the engine returns no
        // measure result or more than one.
        var result = fixture.Host.Services.GetRequiredService<Engine>().Compute(patients.ToList(), new List<string> { measure }, From, To);
        // The message is built only when Errors is non-null, because string.Join throws on a null
        // collection.
        Assert.True(result.Errors == null, result.Errors == null ? "" : string.Join("\n", result.Errors));
        return result.Results.Single().Results;
    }

    /// <summary>A stay with its own diagnoses (the first one principal) and discharge disposition.</summary>
    static CatBuilder Stay(CatBuilder b, string code, DateTime low, DateTime high, string? discharge = null, params string[] diagnoses)
        => b.Encounter(code, low, high, e =>
        {
            // With no discharge argument the stay gets no discharge code at all, not an empty one.
            e.DischargeCode = discharge == null ? null : CatBuilder.Code(discharge);
            // Rank follows argument order starting at 1, so the first diagnosis passed is ranked
            // 1; each diagnosis spans the whole stay from low to high.
            e.Diagnosis.AddRange(diagnoses.Select((d, i) => new EncounterDiagnosisRef { ActivityCode = CatBuilder.Code(d), Rank = i + 1, EffectiveTime = new DateRangeRef(low, high) }));
        });

    /// <summary>
    /// Administered and Discharge differ only in the template id passed to Add; both put the entry
    /// in Root.Medications at one moment with no end, and the optional callback can change it
    /// further.
    /// </summary>
    static CatBuilder Administered(CatBuilder b, string code, DateTime at, Action<MedicationRef>? with = null)
        => b.Add(b.Root.Medications, "2.16.840.1.113883.10.20.24.3.42", code, at, null, with);

    static CatBuilder Discharge(CatBuilder b, string code, DateTime at, Action<MedicationRef>? with = null)
        => b.Add(b.Root.Medications, "2.16.840.1.113883.10.20.24.3.105", code, at, null, with);

    /// <summary>
    /// Turns an entry into a not-done record that carries the given reason code; the tests use it
    /// with MedicalReason.
    /// </summary>
    static void NotDone(ResultActivityRef r, string reason)
    {
        r.Negation = true;
        r.NegationReason = new ReasonRef { ReasonCode = CatBuilder.Code(reason) };
    }

    [Fact]
    public void CMS9v11_counts_newborn_stays_fed_breast_milk_only()
    {
        // The three ids are used only as the names of the constants say; each newborn gets a
        // live-born diagnosis and some mix of feeds.
        const string Liveborn = "2.16.840.1.113883.3.117.1.7.1.26", BreastMilk = "2.16.840.1.113883.3.117.1.7.1.30", Formula = "2.16.840.1.113883.3.117.1.7.1.27";
        // Each call builds a separate female patient with its own id, born at 08:00 on 1 March,
        // the same moment the stay starts; the stay ends on 3 March.
        PatientRoot Newborn(string id, string? discharge, params string[] feeds)
        {
            // Every newborn carries the same assessment with value 39 an hour after birth, so the
            // three patients differ only in discharge and feeds.
            var b = Stay(new CatBuilder(D(3, 1, 8), "F", id), Inpatient, D(3, 1, 8), D(3, 3), discharge, Liveborn)
                .Assessment("76516-4", D(3, 1, 9), CatBuilder.Value("39"));
            // All feeds are given at noon on 1 March, inside the stay.
            foreach (var feed in feeds) Administered(b, feed, D(3, 1, 12));
            return b.Build();
        }

        // The third newborn is fed only breast milk but has the discharge code the later tests
        // mark as expired.
        var aggregate = Run("CMS9v11", Newborn("milk", null, BreastMilk), Newborn("mixed", null, BreastMilk, Formula),
            Newborn("expired", "2.16.840.1.113883.3.117.1.7.1.309", BreastMilk));

        // The whole five-count tuple from Counts is compared, so a change in any one count fails
        // the test.
        Assert.Equal((3u, 3u, 1u, 1u, 0u), Counts(aggregate));
    }

    [Fact]
    public void CMS71v14_counts_stroke_stays_with_atrial_fibrillation_discharged_on_anticoagulants()
    {
        const string Fibrillation = "2.16.840.1.113883.3.117.1.7.1.202", Anticoagulant = "2.16.840.1.113883.3.117.1.7.1.200";
        // One patient with three stays, which the measure counts as three episodes.
        var patient = new CatBuilder(Adult);
        Stay(patient, NonElective, D(3, 1), D(3, 5), null, IschemicStroke, Fibrillation);
        // Given at 09:00 on the discharge day, an hour before the stay ends at 10:00.
        Discharge(patient, Anticoagulant, D(3, 5, 9));
        Stay(patient, NonElective, D(6, 1), D(6, 5), null, IschemicStroke, Fibrillation);
        // Same medication and time as the March stay, but recorded as not done with a medical
        // reason.
        Discharge(patient, Anticoagulant, D(6, 5, 9), m => NotDone(m, MedicalReason));
        Stay(patient, NonElective, D(9, 1), D(9, 5), null, IschemicStroke);   // no fibrillation: not in the denominator

        Assert.Equal((3u, 2u, 0u, 1u, 1u), Counts(Run("CMS71v14", patient.Build())));
    }

    [Fact]
    public void CMS72v12_counts_ischemic_stroke_stays_given_antithrombotics_by_the_day_after_arrival()
    {
        const string Antithrombotic = "2.16.840.1.113762.1.4.1110.62";
        var patient = new CatBuilder(Adult);
        Stay(patient, NonElective, D(3, 1), D(3, 5), null, IschemicStroke);
        // Given at 09:00 on 2 March, the day after the 1 March arrival.
        Administered(patient, Antithrombotic, D(3, 2, 9));
        Stay(patient, NonElective, D(6, 1), D(6, 5), null, IschemicStroke);          // none given
        Stay(patient, NonElective, D(9, 1), D(9, 2), null, IschemicStroke);          // under two days: excluded
        Stay(patient, NonElective, D(11, 1), D(11, 5), null, "2.16.840.1.113883.3.117.1.7.1.212");   // hemorrhagic: population only

        Assert.Equal((4u, 3u, 1u, 1u, 0u), Counts(Run("CMS72v12", patient.Build())));
    }

    [Fact]
    public void CMS104v13_counts_stroke_stays_discharged_on_antithrombotics()
    {
        const string Antithrombotic = "2.16.840.1.113762.1.4.1110.62";
        var patient = new CatBuilder(Adult);
        Stay(patient, NonElective, D(3, 1), D(3, 5), null, IschemicStroke);
        // Unlike the other discharge tests, these entries also get an author date equal to their
        // time.
        Discharge(patient, Antithrombotic, D(3, 5, 9), m => m.AuthorDate = D(3, 5, 9));
        Stay(patient, NonElective, D(6, 1), D(6, 5), null, IschemicStroke);
        Discharge(patient, Antithrombotic, D(6, 5, 9), m => { m.AuthorDate = D(6, 5, 9); NotDone(m, MedicalReason); });
        // Has no discharge medication at all, only the discharge code.
        Stay(patient, NonElective, D(9, 1), D(9, 5), "2.16.840.1.113883.3.117.1.7.1.309", IschemicStroke);   // expired

        Assert.Equal((3u, 3u, 1u, 1u, 1u), Counts(Run("CMS104v13", patient.Build())));
    }

    [Fact]
    public void CMS105v11_counts_stroke_stays_discharged_on_statins()
    {
        const string Statin = "2.16.840.1.113762.1.4.1110.19";
        var patient = new CatBuilder(Adult);
        Stay(patient, NonElective, D(3, 1), D(3, 5), null, IschemicStroke);
        // Only the March stay has a discharge statin; June relies on the lab and September on the
        // discharge code.
        Discharge(patient, Statin, D(3, 5, 9));
        Stay(patient, NonElective, D(6, 1), D(6, 5), null, IschemicStroke);
        patient.Lab("2.16.840.1.113883.3.117.1.7.1.215", D(6, 2), CatBuilder.Value("60"));   // LDL-c under 70: exception
        Stay(patient, NonElective, D(9, 1), D(9, 5), "2.16.840.1.113883.3.117.1.7.1.308", IschemicStroke);   // left against advice

        Assert.Equal((3u, 3u, 1u, 1u, 1u), Counts(Run("CMS105v11", patient.Build())));
    }

    [Fact]
    public void CMS108v13_counts_adult_stays_given_vte_prophylaxis_by_the_day_after_admission()
    {
        const string LowMolecularWeightHeparin = "2.16.840.1.113883.3.117.1.7.1.219";
        var patient = new CatBuilder(Adult);
        Stay(patient, Inpatient, D(3, 1), D(3, 5));
        // Given at 09:00 on 2 March, the day after the 1 March admission.
        Administered(patient, LowMolecularWeightHeparin, D(3, 2, 9));
        Stay(patient, Inpatient, D(6, 1), D(6, 5));
        Administered(patient, LowMolecularWeightHeparin, D(6, 3, 9));   // two days after admission: too late
        Stay(patient, Inpatient, D(9, 1), D(9, 2));                      // under two days: excluded
        Stay(patient, Inpatient, D(11, 1), D(11, 5), null, "2.16.840.1.113883.3.117.1.7.1.279");   // VTE: not in the population

        // Every stay here is Inpatient; only the November one carries a diagnosis.
        Assert.Equal((3u, 3u, 1u, 1u, 0u), Counts(Run("CMS108v13", patient.Build())));
    }

    [Fact]
    public void CMS111v11_observes_minutes_from_admit_decision_to_ed_departure()
    {
        const string AdmitDecision = "2.16.840.1.113883.3.117.1.7.1.295", HospitalSetting = "2.16.840.1.113762.1.4.1111.126";
        // Builds a participant of a given type and code that is present over the given time range.
        static ParticipantRef Participant(string type, string code, DateTime low, DateTime high)
            => new() { Type = type, ActivityCode = CatBuilder.Code(code), EffectiveTime = new DateRangeRef(low, high) };
        var patient = new CatBuilder(Adult);
        // Each call adds an ED visit from 08:00 to 13:00 on the 1st, an admit decision at
        // decisionHour, and an inpatient stay starting at 13:30, 30 minutes after the ED visit
        // ends.
        void EdThenStay(int month, int decisionHour, bool transferredIn = false)
        {
            patient.Encounter(Emergency, D(month, 1, 8), D(month, 1, 13), e =>
            {
                // The ED location participant spans the whole visit; its end is what the November
                // case removes below.
                e.Participants.Add(Participant("LOC", Emergency, D(month, 1, 8), D(month, 1, 13)));
                if (transferredIn) e.Participants.Add(Participant("ORG", HospitalSetting, D(month, 1, 8), D(month, 1, 13)));
            });
            // The admit decision is an encounter entry with no end time and no callback.
            patient.Add(patient.Root.Encounters, "2.16.840.1.113883.10.20.24.3.22", AdmitDecision, D(month, 1, decisionHour), null, null);
            Stay(patient, Inpatient, D(month, 1, 13).AddMinutes(30), D(month, 4));
        }
        // Decision at 09:00 and ED departure at 13:00 give 4 hours, the 240 minutes noted.
        EdThenStay(3, 9);                          // 240 minutes
        EdThenStay(6, 12);                         // 60 minutes
        EdThenStay(9, 10, transferredIn: true);    // came from another hospital: excluded
        EdThenStay(11, 10);                        // the ED location has no end: no observation
        // Finds the November ED visit by its 08:00 start on 1 November and clears the end of its
        // first participant, which is the location added first.
        patient.Root.Encounters.First(e => e.EffectiveTime.Low == D(11, 1, 8)).Participants[0].EffectiveTime.High = null;

        var aggregate = Run("CMS111v11", patient.Build());

        // All four ED-then-stay cases enter the population and the measure population; only the
        // transferred-in one is excluded.
        Assert.Equal((4u, 4u, 1u), (aggregate.PatientPopulation.Count, aggregate.MeasurePopulation.Count, aggregate.MeasurePopulationExclusion.Count));
        Assert.Equal(150f, aggregate.MeasureObservationResult);   // the median of 240 and 60
    }
    [Fact]
    public void CMS334v6_counts_cesareans_among_first_term_singleton_deliveries_in_the_period()
    {
        const string Cesarean = "2.16.840.1.113883.3.117.1.7.1.282", Herpes = "2.16.840.1.113883.3.464.1003.110.12.1049";
        // All deliveries belong to one mother, born 1994, so each stay is its own episode.
        var mother = new CatBuilder(new DateTime(1994, 5, 5));
        void Delivery(DateTime admitted, bool cesarean, params string[] diagnoses)
        {
            // The delivery is recorded one day after admission; with admitted D(3, 1) it is 2
            // March 10:00.
            DateTime born = admitted.AddDays(1);
            // Each stay carries two fixed diagnoses and then any extras, so the herpes diagnosis
            // ends up third.
            Stay(mother, Inpatient, admitted, admitted.AddDays(3), null, new[] { "2.16.840.1.113762.1.4.1045.99", "2.16.840.1.113762.1.4.1110.68" }.Concat(diagnoses).ToArray());
            mother.Procedure("2.16.840.1.113762.1.4.1045.59", born);
            if (cesarean) mother.Procedure(Cesarean, born);
            // Records the delivery time as a timestamp text; for the March delivery the value is
            // 202403021000.
            mother.Assessment("93857-1", born, new ResultRef { ResultType = "TS", Value = born.ToString("yyyyMMddHHmm") })
                .Assessment("11977-6", admitted, CatBuilder.Value("0"));   // parity 0
        }
        Delivery(D(3, 1), cesarean: true);
        Delivery(D(6, 1), cesarean: false);
        Delivery(D(9, 1), cesarean: true, Herpes);                       // excluded
        // The stay runs from 1 to 4 November 2023, entirely before the period.
        Delivery(new DateTime(2023, 11, 1, 10, 0, 0), cesarean: true);   // ends before the period

        // A delivery coded at term with its parity but no recorded delivery time.
        var untimed = Stay(new CatBuilder(new DateTime(1994, 5, 5), "F", "untimed"), Inpatient, D(4, 1), D(4, 4), null, "2.16.840.1.113762.1.4.1045.99", "2.16.840.1.113762.1.4.1110.68")
            .Procedure("2.16.840.1.113762.1.4.1045.59", D(4, 2)).Assessment("11977-6", D(4, 1), CatBuilder.Value("0"));

        // Both patients go into one run, so the counts cover five stays across two patients.
        Assert.Equal((4u, 3u, 1u, 1u, 0u), Counts(Run("CMS334v6", mother.Build(), untimed.Build())));
    }

    [Fact]
    public void CMS506v7_counts_stays_discharged_on_two_opioids_or_an_opioid_and_a_benzodiazepine()
    {
        const string Opioid = "2.16.840.1.113762.1.4.1046.241", Benzodiazepine = "2.16.840.1.113762.1.4.1125.1";
        var patient = new CatBuilder(Adult);
        // Discharged with an opioid and a benzodiazepine at 09:00 on the discharge day.
        Stay(patient, Inpatient, D(3, 1), D(3, 5));
        Discharge(patient, Opioid, D(3, 5, 9));
        Discharge(patient, Benzodiazepine, D(3, 5, 9));
        Stay(patient, Inpatient, D(6, 1), D(6, 5));
        // Only one opioid at discharge.
        Discharge(patient, Opioid, D(6, 5, 9));
        // A single opioid and the discharge code marked expired in other tests.
        Stay(patient, Inpatient, D(9, 1), D(9, 5), "2.16.840.1.113883.3.117.1.7.1.309");
        Discharge(patient, Opioid, D(9, 5, 9));
        Stay(patient, Inpatient, D(11, 1), D(11, 5));   // nothing at discharge: not in the population
        // A stay admitted before the period counts by its discharge; one of more than 120 days does not.
        var edges = new CatBuilder(Adult, "F", "edges");
        // Runs from 28 December 2023 to 3 January 2024, so it starts before the period and ends
        // inside it.
        Stay(edges, Inpatient, new DateTime(2023, 12, 28), D(1, 3));
        Discharge(edges, Opioid, D(1, 3, 9));
        Discharge(edges, Benzodiazepine, D(1, 3, 9));
        // From 1 July to 20 November is 142 days, over the 120-day limit.
        Stay(edges, Inpatient, D(7, 1), D(11, 20));
        Discharge(edges, Opioid, D(11, 20, 9));

        // The two patients give five stays in this run.
        Assert.Equal((4u, 4u, 1u, 2u, 0u), Counts(Run("CMS506v7", patient.Build(), edges.Build())));
    }

    /// <summary>
    /// Shared by both CMS816 tests and the ED reach-back test; Glucose is also used by CMS871v4.
    /// </summary>
    const string Insulin = "2.16.840.1.113762.1.4.1196.393", Glucose = "2.16.840.1.113762.1.4.1248.34";

    [Fact]
    public void CMS816v4_counts_each_stay_with_an_uncorrected_severe_low_glucose_after_insulin_once()
    {
        var patient = new CatBuilder(Adult);
        Stay(patient, Inpatient, D(3, 1), D(3, 5));
        // Two doses an hour apart in one stay, followed by a single low result at 10:00.
        Administered(patient, Insulin, D(3, 2, 8));
        Administered(patient, Insulin, D(3, 2, 9));
        patient.Lab(Glucose, D(3, 2, 10), CatBuilder.Value("35"));
        Stay(patient, Inpatient, D(6, 1), D(6, 5));
        Administered(patient, Insulin, D(6, 2, 8));
        patient.Lab(Glucose, D(6, 2, 10), CatBuilder.Value("35"));
        // The 90 comes four minutes after the 35 in the same stay.
        patient.Lab(Glucose, D(6, 2, 10).AddMinutes(4), CatBuilder.Value("90"));   // corrected within five minutes
        Stay(patient, Inpatient, D(9, 1), D(9, 5));                                 // no insulin: not in the population

        // Two patients' worth of stays are not needed here; one patient with three stays gives the
        // counts.
        Assert.Equal((2u, 2u, 0u, 1u, 0u), Counts(Run("CMS816v4", patient.Build())));

        // v3 looks at every low result of the stay, not only the first one listed.
        var second = new CatBuilder(Adult, "F", "second");
        Stay(second, Inpatient, D(3, 1), D(3, 5));
        // One dose, a low result at 10:00 corrected at 10:04, and another low result at 14:00 that
        // nothing follows.
        Administered(second, Insulin, D(3, 2, 8));
        second.Lab(Glucose, D(3, 2, 10), CatBuilder.Value("35"));
        second.Lab(Glucose, D(3, 2, 10).AddMinutes(4), CatBuilder.Value("90"));
        second.Lab(Glucose, D(3, 2, 14), CatBuilder.Value("35"));
        Assert.Equal((1u, 1u, 0u, 1u, 0u), Counts(Run("CMS816v3", second.Build())));
    }

    [Fact]
    public void Hospitalization_with_observation_reaches_back_to_an_ed_visit_ending_an_hour_or_less_before()
    {
        PatientRoot InsulinInEd(int edEndsMinutesBefore)
        {
            // ED visit from 06:00 until the given number of minutes before noon, then a stay from
            // 12:00; insulin at 07:00 falls only inside the ED visit.
            var patient = new CatBuilder(Adult);
            patient.Encounter(Emergency, D(3, 1, 6), D(3, 1, 12).AddMinutes(-edEndsMinutesBefore));
            Stay(patient, Inpatient, D(3, 1, 12), D(3, 5));
            Administered(patient, Insulin, D(3, 1, 7));
            return patient.Build();
        }

        // With 60 the ED visit ends at 11:00, exactly an hour before the stay.
        Assert.Equal(1u, Run("CMS816v4", InsulinInEd(60)).PatientPopulation.Count);
        // With 61 it ends at 10:59; the null check lets the assertion pass whether the engine
        // reports no population or a zero count.
        Assert.Equal(0u, Run("CMS816v4", InsulinInEd(61)).PatientPopulation?.Count ?? 0u);
    }

    [Fact]
    public void Length_of_stay_of_120_days_or_less_admits_a_stroke_stay()
    {
        // Each call builds a new adult with one stay from 1 January 10:00 lasting the given whole
        // days; 120 days ends on 30 April 10:00 because 2024 has 29 days in February.
        PatientRoot StayOfDays(int days) => Stay(new CatBuilder(Adult), NonElective, D(1, 1), D(1, 1).AddDays(days), null, IschemicStroke).Build();

        Assert.Equal(1u, Run("CMS105v11", StayOfDays(120)).PatientPopulation.Count);
        // 121 days ends on 1 May 10:00, one day past the limit.
        Assert.Equal(0u, Run("CMS105v11", StayOfDays(121)).PatientPopulation?.Count ?? 0u);
    }

    [Fact]
    public void CMS819v3_counts_each_stay_with_an_opioid_antagonist_within_12_hours_of_an_opioid_once()
    {
        const string Opioid = "2.16.840.1.113762.1.4.1196.226", Antagonist = "2.16.840.1.113762.1.4.1248.119";
        var patient = new CatBuilder(Adult);
        Stay(patient, Inpatient, D(3, 1), D(3, 5));
        // Two opioid doses, at 08:00 and 09:00 on 2 March.
        Administered(patient, Opioid, D(3, 2, 8));
        Administered(patient, Opioid, D(3, 2, 9));
        // The antagonist comes at noon, three hours after the last dose, and is given a route code
        // through the callback.
        Administered(patient, Antagonist, D(3, 2, 12), m => m.RouteCode = CatBuilder.Code("2.16.840.1.113762.1.4.1248.187"));
        Stay(patient, Inpatient, D(6, 1), D(6, 5));
        // The June stay has an opioid but no antagonist.
        Administered(patient, Opioid, D(6, 2, 8));

        Assert.Equal((2u, 2u, 0u, 1u, 0u), Counts(Run("CMS819v3", patient.Build())));
    }

    [Fact]
    public void CMS832v3_counts_stays_whose_creatinine_doubles_after_the_first_48_hours()
    {
        const string Creatinine = "2.16.840.1.113762.1.4.1248.21";
        var patient = new CatBuilder(Adult, "M");
        // Each stay runs from the 1st to the 10th, with one creatinine result at noon on each
        // listed day.
        void StayWithCreatinine(int month, params (int Day, string Value)[] results)
        {
            Stay(patient, Inpatient, D(month, 1), D(month, 10));
            foreach (var (day, value) in results) patient.Lab(Creatinine, D(month, day, 12), CatBuilder.Value(value));
        }
        // From 1.0 on day 1 to 2.5 on day 5, more than double.
        StayWithCreatinine(3, (1, "1.0"), (2, "1.1"), (5, "2.5"));
        // The last result, 1.2, is well under double the first.
        StayWithCreatinine(6, (1, "1.0"), (2, "1.1"), (5, "1.2"));
        StayWithCreatinine(9, (1, "1.0"), (5, "2.5"));   // one result in the first 48 hours: excluded

        Assert.Equal((3u, 3u, 1u, 1u, 0u), Counts(Run("CMS832v3", patient.Build())));

        // Each stay is checked by the 24-hour rule, and by the 48-hour rule when that fails.
        var rises = new CatBuilder(Adult, "M", "rises");
        Stay(rises, Inpatient, D(3, 1), D(3, 10));
        // The 1.4 comes 20 hours after the 1.0, at 08:00 on 2 March.
        foreach (var (day, hour, value) in new[] { (1, 12, "1.0"), (2, 8, "1.4"), (5, 12, "1.5") }) rises.Lab(Creatinine, D(3, day, hour), CatBuilder.Value(value));
        Stay(rises, Inpatient, D(6, 1), D(6, 10));
        // Here the 1.4 comes 21 hours after the 1.0, at 09:00 on 3 June, with the first result a
        // day after admission.
        foreach (var (day, hour, value) in new[] { (2, 12, "1.0"), (3, 9, "1.4"), (5, 12, "1.5") }) rises.Lab(Creatinine, D(6, day, hour), CatBuilder.Value(value));
        Assert.Equal((2u, 2u, 2u, 0u, 0u), Counts(Run("CMS832v3", rises.Build())));
    }

    [Fact]
    public void CMS871v4_observes_hyperglycemic_days_among_eligible_days()
    {
        const string Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";
        // The diabetes diagnosis starts in 2015 and has no end.
        var patient = new CatBuilder(Adult).Diagnosis(Diabetes, new DateTime(2015, 1, 1));
        // The stay lasts the given number of days from the 1st; glucose results are taken at noon
        // on consecutive days starting on admission day.
        void StayWithGlucose(int month, int days, params string[] dailyValues)
        {
            Stay(patient, Inpatient, D(month, 1), D(month, 1).AddDays(days));
            for (int i = 0; i < dailyValues.Length; i++) patient.Lab(Glucose, D(month, 1, 12).AddDays(i), CatBuilder.Value(dailyValues[i]));
        }
        StayWithGlucose(3, 4, "150", "350", "150", "150");   // days 2-4 eligible, day 2 an event
        StayWithGlucose(6, 2, "150", "150");                 // day 2 eligible, no event
        patient.Lab(Glucose, D(6, 2, 14));                   // a glucose test with no result
        // Same pattern as March, but this stay is the one excluded below.
        StayWithGlucose(9, 3, "150", "350", "150");
        patient.InterventionOrder("1.3.6.1.4.1.33895.1.3.0.45", D(9, 2));   // comfort measures: excluded

        var aggregate = Run("CMS871v4", patient.Build());

        Assert.Equal((3u, 3u, 1u, 1u), (aggregate.PatientPopulation.Count, aggregate.Denominator.Count, aggregate.DenominatorExclusion.Count, aggregate.Numerator.Count));
        // Eligible days are the three in March plus one in June, so 4; the only event is March day
        // 2, so 1.
        Assert.Equal((4f, 1f), (aggregate.MeasureDenomObservationResult, aggregate.MeasureNumerObservationResult));
    }

    [Fact]
    public void CMS986v4_scores_malnutrition_care_per_stay_and_averages_the_total_score()
    {
        // Born 1950, so 74 at the period start.
        var patient = new CatBuilder(new DateTime(1950, 1, 1));
        Stay(patient, Inpatient, D(3, 1), D(3, 5));
        // All four records fall inside the March stay between 1 and 3 March.
        patient.Assessment("2.16.840.1.113762.1.4.1095.92", D(3, 1, 12), CatBuilder.Coded("2.16.840.1.113762.1.4.1095.89"))   // at risk
            .Assessment("2.16.840.1.113762.1.4.1095.21", D(3, 2), CatBuilder.Coded("2.16.840.1.113762.1.4.1095.47"))          // moderately malnourished
            .Diagnosis("2.16.840.1.113762.1.4.1095.55", D(3, 2), D(3, 5))
            .InterventionPerformed("2.16.840.1.113762.1.4.1095.93", D(3, 3));                                                  // care plan
        Stay(patient, Inpatient, D(6, 1), D(6, 5));                                                                              // nothing done

        var populations = RunAll("CMS986v4", patient.Build());

        // Both stays enter the first population's initial and measure populations.
        Assert.Equal((2u, 2u), (populations[0].PatientPopulation.Count, populations[0].MeasurePopulation.Count));
        Assert.Equal(1f, populations[0].MeasureObservationResult);    // screened in at least one stay
        Assert.Equal(2f, populations[4].MeasureObservationResult);    // both stays counted
        Assert.Equal(50f, populations[5].MeasureObservationResult);   // (100 + 0) / 2
    }

    [Fact]
    public void CMS1028v3_counts_deliveries_with_severe_complications_with_and_without_transfusion_only()
    {
        var mother = new CatBuilder(new DateTime(1994, 5, 5));
        // Each stay runs from the 1st to the 4th with one fixed diagnosis and any extras, two
        // delivery procedures on the 2nd, and an optional complication at noon that day.
        void Delivery(int month, Action<DateTime>? complication = null, params string[] diagnoses)
        {
            Stay(mother, Inpatient, D(month, 1), D(month, 4), null, new[] { "2.16.840.1.113762.1.4.1110.67" }.Concat(diagnoses).ToArray());
            mother.Procedure("2.16.840.1.113762.1.4.1045.59", D(month, 2));
            mother.Procedure("2.16.840.1.113762.1.4.1045.59", D(month, 2, 11));   // a second delivery procedure in the same stay
            complication?.Invoke(D(month, 2, 12));
        }
        Delivery(3, diagnoses: "2.16.840.1.113762.1.4.1029.255");
        // The March stay was just added, so Encounters.Last() is that stay and its last diagnosis
        // is the extra one passed in; it is marked N for present on admission.
        mother.Root.Encounters.Last().Diagnosis.Last().PresentOnAdmission = "N";
        Delivery(6);
        // The September complication is a procedure added at noon on 2 September.
        Delivery(9, at => mother.Procedure("2.16.840.1.113762.1.4.1029.213", at));   // transfusion only

        var populations = RunAll("CMS1028v3", mother.Build());

        // The first population's five counts; the second population is checked only for its
        // numerator.
        Assert.Equal((3u, 3u, 0u, 2u, 0u), Counts(populations[0]));
        Assert.Equal(1u, populations[1].Numerator.Count);
    }

    [Fact]
    public void CMS1218v2_counts_elective_surgical_stays_in_the_period_with_intubation_after_surgery()
    {
        const string Anesthesia = "2.16.840.1.113762.1.4.1248.208", Intubation = "2.16.840.1.113762.1.4.1248.179";
        var patient = new CatBuilder(Adult);
        // Each surgery is a seven-day encounter with a fixed class code; its diagnoses are all
        // ranked 1 and, unlike Stay, carry no time range.
        void Surgery(DateTime admitted, bool intubated = false, params string[] diagnoses)
        {
            patient.Encounter("2.16.840.1.113762.1.4.1248.85", admitted, admitted.AddDays(7), e =>
            {
                e.EncounterClass = CatBuilder.Code("103390000");
                e.Diagnosis.AddRange(diagnoses.Select(d => new EncounterDiagnosisRef { ActivityCode = CatBuilder.Code(d), Rank = 1 }));
            });
            // Anesthesia runs from one to three hours after admission.
            patient.Procedure(Anesthesia, admitted.AddHours(1), admitted.AddHours(3));
            // Intubation comes two days after admission, well after the anesthesia ends.
            if (intubated) patient.Procedure(Intubation, admitted.AddDays(2));
        }
        Surgery(D(3, 1), intubated: true);
        Surgery(D(6, 1));
        Surgery(D(9, 1), intubated: true, "2.16.840.1.113762.1.4.1248.88");   // acute respiratory failure: excluded
        Surgery(new DateTime(2023, 3, 1, 10, 0, 0), intubated: true);          // before the period

        Assert.Equal((3u, 3u, 1u, 1u, 0u), Counts(Run("CMS1218v2", patient.Build())));
    }
}
