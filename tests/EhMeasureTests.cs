using Cqm.Core;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Extractor.Tests.Builders;
using Microsoft.Extensions.DependencyInjection;

namespace Extractor.Tests;

/// <summary>The program's host, built once for the hospital measure tests.</summary>
public sealed class EhHostFixture : IAsyncLifetime
{
    public TestHost Host { get; } = new();
    public Task InitializeAsync() => Task.CompletedTask;
    public Task DisposeAsync() => Host.DisposeAsync().AsTask();
}

/// <summary>
/// The hospital (EH, episode-based) measures through Engine.Compute: the newest version of each with
/// stays that meet the numerator and stays that do not or are excluded, and the hospital helpers at
/// their boundaries. Each stay is one episode, so one patient may count more than once.
/// </summary>
public class EhMeasureTests(EhHostFixture fixture) : IClassFixture<EhHostFixture>
{
    static readonly DateTime From = new(2024, 1, 1);
    static readonly DateTime To = new(2024, 12, 31, 23, 59, 59);
    static readonly DateTime Adult = new(1960, 1, 1);
    static DateTime D(int month, int day, int hour = 10) => new(2024, month, day, hour, 0, 0);

    const string Inpatient = "2.16.840.1.113883.3.666.5.307";
    const string NonElective = "2.16.840.1.113883.3.117.1.7.1.424";
    const string Emergency = "2.16.840.1.113883.3.117.1.7.1.292";
    const string Observation = "2.16.840.1.113762.1.4.1111.143";
    const string IschemicStroke = "2.16.840.1.113883.3.117.1.7.1.247";
    const string MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473";

    LogicResultAggregate Run(string measure, params PatientRoot[] patients) => RunAll(measure, patients)[0];

    List<LogicResultAggregate> RunAll(string measure, params PatientRoot[] patients)
    {
        var result = fixture.Host.Services.GetRequiredService<Engine>().Compute(patients.ToList(), new List<string> { measure }, From, To);
        Assert.Null(result.Errors);
        return result.Results.Single().Results;
    }

    /// <summary>Initial population, denominator, exclusions, numerator and exceptions.</summary>
    static (uint Ipop, uint Denom, uint Excl, uint Numer, uint Excep) Counts(LogicResultAggregate a)
        => (a.PatientPopulation?.Count ?? 0, a.Denominator?.Count ?? 0, a.DenominatorExclusion?.Count ?? 0, a.Numerator?.Count ?? 0, a.DenominatorException?.Count ?? 0);

    /// <summary>A stay with its own diagnoses (the first one principal) and discharge disposition.</summary>
    static CatBuilder Stay(CatBuilder b, string code, DateTime low, DateTime high, string? discharge = null, params string[] diagnoses)
        => b.Encounter(code, low, high, e =>
        {
            e.DischargeCode = discharge == null ? null : CatBuilder.Code(discharge);
            e.Diagnosis.AddRange(diagnoses.Select((d, i) => new EncounterDiagnosisRef { ActivityCode = CatBuilder.Code(d), Rank = i + 1, EffectiveTime = new DateRangeRef(low, high) }));
        });

    static CatBuilder Administered(CatBuilder b, string code, DateTime at, Action<MedicationRef>? with = null)
        => b.Add(b.Root.Medications, "2.16.840.1.113883.10.20.24.3.42", code, at, null, with);

    static CatBuilder Discharge(CatBuilder b, string code, DateTime at, Action<MedicationRef>? with = null)
        => b.Add(b.Root.Medications, "2.16.840.1.113883.10.20.24.3.105", code, at, null, with);

    static void NotDone(ResultActivityRef r, string reason)
    {
        r.Negation = true;
        r.NegationReason = new ReasonRef { ReasonCode = CatBuilder.Code(reason) };
    }

    [Fact]
    public void CMS9v11_counts_newborn_stays_fed_breast_milk_only()
    {
        const string Liveborn = "2.16.840.1.113883.3.117.1.7.1.26", BreastMilk = "2.16.840.1.113883.3.117.1.7.1.30", Formula = "2.16.840.1.113883.3.117.1.7.1.27";
        PatientRoot Newborn(string id, string? discharge, params string[] feeds)
        {
            var b = Stay(new CatBuilder(D(3, 1, 8), "F", id), Inpatient, D(3, 1, 8), D(3, 3), discharge, Liveborn)
                .Assessment("76516-4", D(3, 1, 9), CatBuilder.Value("39"));
            foreach (var feed in feeds) Administered(b, feed, D(3, 1, 12));
            return b.Build();
        }

        var aggregate = Run("CMS9v11", Newborn("milk", null, BreastMilk), Newborn("mixed", null, BreastMilk, Formula),
            Newborn("expired", "2.16.840.1.113883.3.117.1.7.1.309", BreastMilk));

        Assert.Equal((3u, 3u, 1u, 1u, 0u), Counts(aggregate));
    }

    [Fact]
    public void CMS71v14_counts_stroke_stays_with_atrial_fibrillation_discharged_on_anticoagulants()
    {
        const string Fibrillation = "2.16.840.1.113883.3.117.1.7.1.202", Anticoagulant = "2.16.840.1.113883.3.117.1.7.1.200";
        var patient = new CatBuilder(Adult);
        Stay(patient, NonElective, D(3, 1), D(3, 5), null, IschemicStroke, Fibrillation);
        Discharge(patient, Anticoagulant, D(3, 5, 9));
        Stay(patient, NonElective, D(6, 1), D(6, 5), null, IschemicStroke, Fibrillation);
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
        Discharge(patient, Antithrombotic, D(3, 5, 9), m => m.AuthorDate = D(3, 5, 9));
        Stay(patient, NonElective, D(6, 1), D(6, 5), null, IschemicStroke);
        Discharge(patient, Antithrombotic, D(6, 5, 9), m => { m.AuthorDate = D(6, 5, 9); NotDone(m, MedicalReason); });
        Stay(patient, NonElective, D(9, 1), D(9, 5), "2.16.840.1.113883.3.117.1.7.1.309", IschemicStroke);   // expired

        Assert.Equal((3u, 3u, 1u, 1u, 1u), Counts(Run("CMS104v13", patient.Build())));
    }

    [Fact]
    public void CMS105v11_counts_stroke_stays_discharged_on_statins()
    {
        const string Statin = "2.16.840.1.113762.1.4.1110.19";
        var patient = new CatBuilder(Adult);
        Stay(patient, NonElective, D(3, 1), D(3, 5), null, IschemicStroke);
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
        Administered(patient, LowMolecularWeightHeparin, D(3, 2, 9));
        Stay(patient, Inpatient, D(6, 1), D(6, 5));
        Administered(patient, LowMolecularWeightHeparin, D(6, 3, 9));   // two days after admission: too late
        Stay(patient, Inpatient, D(9, 1), D(9, 2));                      // under two days: excluded
        Stay(patient, Inpatient, D(11, 1), D(11, 5), null, "2.16.840.1.113883.3.117.1.7.1.279");   // VTE: not in the population

        Assert.Equal((3u, 3u, 1u, 1u, 0u), Counts(Run("CMS108v13", patient.Build())));
    }

    [Fact]
    public void CMS111v11_observes_minutes_from_admit_decision_to_ed_departure()
    {
        const string AdmitDecision = "2.16.840.1.113883.3.117.1.7.1.295", HospitalSetting = "2.16.840.1.113762.1.4.1111.126";
        static ParticipantRef Participant(string type, string code, DateTime low, DateTime high)
            => new() { Type = type, ActivityCode = CatBuilder.Code(code), EffectiveTime = new DateRangeRef(low, high) };
        var patient = new CatBuilder(Adult);
        void EdThenStay(int month, int decisionHour, bool transferredIn = false)
        {
            patient.Encounter(Emergency, D(month, 1, 8), D(month, 1, 13), e =>
            {
                e.Participants.Add(Participant("LOC", Emergency, D(month, 1, 8), D(month, 1, 13)));
                if (transferredIn) e.Participants.Add(Participant("ORG", HospitalSetting, D(month, 1, 8), D(month, 1, 13)));
            });
            patient.Add(patient.Root.Encounters, "2.16.840.1.113883.10.20.24.3.22", AdmitDecision, D(month, 1, decisionHour), null, null);
            Stay(patient, Inpatient, D(month, 1, 13).AddMinutes(30), D(month, 4));
        }
        EdThenStay(3, 9);                          // 240 minutes
        EdThenStay(6, 12);                         // 60 minutes
        EdThenStay(9, 10, transferredIn: true);    // came from another hospital: excluded

        var aggregate = Run("CMS111v11", patient.Build());

        Assert.Equal((3u, 3u, 1u), (aggregate.PatientPopulation.Count, aggregate.MeasurePopulation.Count, aggregate.MeasurePopulationExclusion.Count));
        Assert.Equal(150f, aggregate.MeasureObservationResult);   // the median of 240 and 60
    }
}
