/*
 * Builds CatBuilder patients that each differ from an eligible one in a single condition: payer,
 * age at admission, encounter end, encounter type or stay length. It runs them through the engine
 * in a fresh TestHost and compares the ids in the measure's initial population with the expected
 * ones. Both measures share the Medicare payer and stay-length rules. The two tests differ in
 * their age bounds and in which pre-admission service lengthens the stay.
 */
using Cqm.Core;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Extractor.Tests.Builders;
using Microsoft.Extensions.DependencyInjection;

namespace Extractor.Tests;

/// <summary>
/// The hybrid measures' initial population (CMS529v5 readmission, CMS844v5 mortality) through Engine.Compute: a Medicare
/// FFS or Advantage payer, an inpatient encounter ending in the period, the age at its start, and the stay under 365 days
/// counted from the observation, emergency and outpatient surgery services just before it.
/// </summary>
public class HybridMeasureTests
{
    /// <summary>
    /// Value set ids used as encounter and payer codes; the constant names are how the tests refer
    /// to them.
    /// </summary>
    const string Inpatient = "2.16.840.1.113883.3.666.5.307";
    const string Observation = "2.16.840.1.113762.1.4.1111.143";
    const string Emergency = "2.16.840.1.113883.3.117.1.7.1.292";
    const string OutpatientSurgery = "2.16.840.1.113762.1.4.1110.38";
    const string MedicareFFS = "2.16.840.1.113762.1.4.1104.10";
    const string MedicareAdvantage = "2.16.840.1.113762.1.4.1104.12";
    const string OtherPayer = "2.16.840.1.114222.4.11.3591";

    /// <summary>
    /// Falls inside the 2024 period of MeasuresEngineTests, and a four-day stay from it ends on
    /// 2024-03-05, also inside.
    /// </summary>
    static readonly DateTime Admit = new(2024, 3, 1, 9, 0, 0);

    /// <summary>
    /// A null payer adds no payer entry at all. Any other payer starts on 2020-01-01, before every
    /// encounter here.
    /// </summary>
    static CatBuilder Patient(string id, DateTime birth, string? payer = MedicareFFS)
    {
        var b = new CatBuilder(birth, "F", id);
        if (payer != null)
        {
            b.Root.Patient.Payers.Add(new PayerRef { ActivityCode = CatBuilder.Code(payer), EffectiveTime = new DateRangeRef(new DateTime(2020, 1, 1)) });
        }
        return b;
    }

    /// <summary>The ids of the patients in the measure's initial population.</summary>
    static async Task<string[]> InPopulation(string measure, params CatBuilder[] patients)
    {
        await using var host = new TestHost();
        var result = host.Services.GetRequiredService<Engine>()
            .Compute(patients.Select(p => p.Build()), new List<string> { measure }, MeasuresEngineTests.From, MeasuresEngineTests.To);
        Assert.Null(result.Compute.Errors);
        // The array keeps the engine's patient order, so expected ids are listed in the order the
        // patients are passed.
        return Assert.Single(Assert.Single(result.Contributions).Results).Patients.Select(p => p.PatientId).ToArray();
    }

    /// <summary>An inpatient stay of 2024-01-01 to 2024-12-29 (363 days), after an observation service (364) and an outpatient surgery (365).</summary>
    static CatBuilder LongStay(string id, bool surgery)
    {
        // Born 1950-06-01, this patient is 73 on admission, so only the stay length decides. The
        // observation ends 30 minutes before the inpatient stay starts.
        var b = Patient(id, new DateTime(1950, 6, 1))
            .Encounter(Observation, new DateTime(2023, 12, 31, 8, 0, 0), new DateTime(2024, 1, 1, 8, 30, 0))
            .Encounter(Inpatient, new DateTime(2024, 1, 1, 9, 0, 0), new DateTime(2024, 12, 29, 12, 0, 0));
        // The surgery ends 30 minutes before the observation starts, stretching the counted stay
        // back one more day, to 365.
        return surgery ? b.Encounter(OutpatientSurgery, new DateTime(2023, 12, 30, 6, 0, 0), new DateTime(2023, 12, 31, 7, 30, 0)) : b;
    }

    [Fact]
    public async Task CMS529v5_takes_medicare_patients_of_65_or_more_with_a_stay_under_365_days_ending_in_the_period()
    {
        var ids = await InPopulation("CMS529v5",
            Patient("ffs", new DateTime(1950, 6, 1)).Encounter(Inpatient, Admit, Admit.AddDays(4)),
            Patient("advantage", new DateTime(1959, 3, 1), MedicareAdvantage).Encounter(Inpatient, Admit, Admit.AddDays(4)),
            Patient("other payer", new DateTime(1950, 6, 1), OtherPayer).Encounter(Inpatient, Admit, Admit.AddDays(4)),
            Patient("64", new DateTime(1959, 3, 2)).Encounter(Inpatient, Admit, Admit.AddDays(4)),
            Patient("ends after", new DateTime(1950, 6, 1)).Encounter(Inpatient, new DateTime(2024, 12, 30), new DateTime(2025, 1, 2)),
            Patient("outpatient", new DateTime(1950, 6, 1)).Encounter(Observation, Admit, Admit.AddDays(1)),
            LongStay("364 days", surgery: false),
            LongStay("365 days", surgery: true));

        // advantage turns 65 on the admission day and is kept, while 64 is one day short. ends
        // after leaves the period on 2025-01-02, outpatient has no inpatient encounter, and 365
        // days reaches the limit through its surgery.
        Assert.Equal(new[] { "ffs", "advantage", "364 days" }, ids);
    }

    [Fact]
    public async Task CMS844v5_takes_ages_65_to_94_and_counts_the_stay_from_the_emergency_visit()
    {
        var ids = await InPopulation("CMS844v5",
            Patient("94", new DateTime(1929, 3, 2)).Encounter(Inpatient, Admit, Admit.AddDays(4)),
            Patient("95", new DateTime(1929, 3, 1)).Encounter(Inpatient, Admit, Admit.AddDays(4)),
            Patient("65", new DateTime(1959, 3, 1), MedicareAdvantage).Encounter(Inpatient, Admit, Admit.AddDays(4)),
            Patient("no payer", new DateTime(1950, 6, 1), null).Encounter(Inpatient, Admit, Admit.AddDays(4)),
            Patient("emergency 365 days", new DateTime(1950, 6, 1))
                .Encounter(Emergency, new DateTime(2023, 12, 31, 6, 0, 0), new DateTime(2024, 1, 1, 8, 0, 0))
                .Encounter(Inpatient, new DateTime(2024, 1, 1, 9, 0, 0), new DateTime(2024, 12, 30, 12, 0, 0)));

        // 94 turns 95 the day after admission and is kept, while 95 turns 95 on that day; no payer
        // has no Medicare entry. The last patient's inpatient stay alone is 364 days, but counted
        // from the emergency visit of 2023-12-31 it reaches 365.
        Assert.Equal(new[] { "94", "65" }, ids);
    }
}
