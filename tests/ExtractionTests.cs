/*
 * Checks that one patient read from an RPMS namespace turns into a Cat1 record, with each entry
 * tagged by the value set that the reference data maps its code to, and that a PatientRoot built
 * from that record exposes those entries to the measures. The test registers the tenant, writes
 * the code-to-value-set mappings into the reference SQLite file under the host's content root, and
 * only then calls the extraction service. The mappings have to exist before GenerateCat1Async
 * runs, because the value sets asserted on the record are exactly the ones written there.
 */
using System.Globalization;
using System.Text.Json;
using Cqm.Models.Core;
using Cqm.Models.Onc;
using Cqm.Models.Vsac;
using Dapper;
using Extractor.Core.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Extractor.Tests;

public class ExtractionTests : IAsyncLifetime
{
    /// <summary>
    /// Value set ids. AddCode maps codes to them, and the asserts expect them back on the record's
    /// entries.
    /// </summary>
    private const string OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    private const string Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";
    private const string HbA1c = "2.16.840.1.113883.3.464.1003.198.12.1013";
    private const string Metformin = "2.16.840.1.113883.3.464.1003.196.12.1001";
    private const string OutpatientSurgery = "2.16.840.1.113762.1.4.1110.38";
    private const string IntravenousRoute = "2.16.840.1.113883.3.117.1.7.1.222";
    /// <summary>
    /// A value set id given as a plain word; it only has to be the same string on the mapping side
    /// and the assert side.
    /// </summary>
    private const string Culture = "culture";
    /// <summary>
    /// Each test instance gets its own host, which owns the content root and the service container
    /// and is disposed in DisposeAsync.
    /// </summary>
    private readonly TestHost host = new();

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync() => await host.DisposeAsync();

    /// <summary>
    /// Stores one CodeRootRef as JSON with Id "code_codeSystem" and ties the code to a single value
    /// set under measure CMS122v13 and a QDM category. For example, the first call below writes Id
    /// "99213_2.16.840.1.113883.6.12".
    /// </summary>
    private void AddCode(string code, string codeSystem, string category, string valueSet)
    {
        // Dapper's Execute opens this closed connection for the insert, and the using disposes it
        // afterwards.
        using var conn = new SqliteConnection($"Data Source={Path.Combine(host.ContentRoot, "data", "reference.sqlite")}");
        var root = new CodeRootRef { Code = code, CodeSystem = codeSystem, Measures = { new MeasureQdmRef { Measure = "CMS122v13", QdmCategory = category, ValueSet = valueSet } } };
        conn.Execute("INSERT INTO CodeRootRefs (Id, Data) VALUES (@Id, @Data)", new { Id = $"{code}_{codeSystem}", Data = JsonSerializer.Serialize(root) });
    }

    [Fact]
    public async Task RpmsPatientBecomesACat1RecordThatTheMeasuresRead()
    {
        // Run on a machine whose culture writes decimals with a comma.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // The tenant must be accepted by UpdateTenant before extraction can read its RPMS
        // namespace.
        var tenant = RpmsRepositoryTests.LoadRpms(host.ContentRoot);
        Assert.True(host.Services.GetRequiredService<ITenantService>().UpdateTenant(tenant, out _));
        AddCode("99213", "2.16.840.1.113883.6.12", "Encounter", OfficeVisit);
        AddCode("44054006", "2.16.840.1.113883.6.96", "Condition/Diagnosis/Problem", Diabetes);
        AddCode("4548-4", "2.16.840.1.113883.6.1", "Laboratory Test", HbA1c);
        AddCode("860975", "2.16.840.1.113883.6.88", "Medication", Metformin);
        AddCode("600-7", "2.16.840.1.113883.6.1", "Laboratory Test", Culture);
        AddCode("47625008", "2.16.840.1.113883.6.96", "Attribute", IntravenousRoute);
        AddCode("110468005", "2.16.840.1.113883.6.96", "Encounter", OutpatientSurgery);
        // This payer mapping is what makes "9999" the record's single payer code.
        AddCode("9999", "2.16.840.1.113883.3.221.5", "Patient Characteristic Payer", "2.16.840.1.114222.4.11.3591");
        AddCode("11977-6", "2.16.840.1.113883.6.1", "Assessment", "parity");
        AddCode("11996-6", "2.16.840.1.113883.6.1", "Assessment", "gravida");
        AddCode("8462-4", "2.16.840.1.113883.6.1", "Physical Exam", "diastolic");
        AddCode("8302-2", "2.16.840.1.113883.6.1", "Physical Exam", "height");
        AddCode("29463-7", "2.16.840.1.113883.6.1", "Physical Exam", "weight");
        // Maps the assessment whose value 38.5 is expected below, dated at the visit time of
        // 10:00.
        AddCode("49051-6", "2.16.840.1.113883.6.1", "Assessment", "2.16.840.1.113762.1.4.1045.26");
        var extraction = host.Services.GetRequiredService<IExtractionService>();

        // The list window ends at midnight on the last day, while the record below uses 23:59:59
        // so the whole final day counts.
        Assert.Equal(2, (await extraction.GetPatientsAsync(tenant, new DateTime(2025, 1, 1), new DateTime(2025, 12, 31))).Count());
        var cat1 = await extraction.GenerateCat1Async(tenant, 1, new DateTime(2025, 1, 1), new DateTime(2025, 12, 31, 23, 59, 59), MeasureTarget.EP);

        // Race and ethnicity are missing in RPMS, so the tenant's defaults are reported.
        Assert.Equal(("1", "JOHN", "DOE", "M", "2106-3", "2186-5"),
            (cat1.Patient.PatientId, cat1.Patient.Name.Given, cat1.Patient.Name.Family, cat1.Patient.AdministrativeGenderCode, cat1.Patient.RaceCode, cat1.Patient.EthnicGroupCode));
        // Assert.Single also fails if the payer appears twice.
        Assert.Equal("9999", Assert.Single(cat1.Patient.Payers).ActivityCode.Code);
        // The visit's CPT and its discharged day-surgery admission.
        Assert.Equal(new[] { ("99213", OfficeVisit), ("110468005", OutpatientSurgery) }, cat1.Encounters.Select(e => (e.ActivityCode.Code, e.ActivityCode.ValueSets.Single())));
        // Assert.All passes on an empty list, so this line only checks the codes; the NotEmpty on
        // PatientRoot below is what requires a diagnosis.
        Assert.All(cat1.Diagnosis, d => Assert.Equal(("44054006", Diabetes), (d.ActivityCode.Code, d.ActivityCode.ValueSets.Single())));
        // The lab of the visit, its microbiology performed and resulted, and the past lab of the year before the period.
        Assert.Equal(new[] { ("4548-4", HbA1c, "7.1"), ("600-7", Culture, null), ("600-7", Culture, "E. coli"), ("4548-4", HbA1c, "7.4") },
            cat1.ResultActivities.Select(r => (r.ActivityCode.Code, r.ActivityCode.ValueSets.Single(), r.Result?.Value)));
        var medication = Assert.Single(cat1.Medications);
        Assert.Equal(("860975", Metformin, "47625008", IntravenousRoute),
            (medication.ActivityCode.Code, medication.ActivityCode.ValueSets.Single(), medication.RouteCode.Code, medication.RouteCode.ValueSets.Single()));

        // Gravida is dated by the pregnancy count's update, parity by the day the history was taken.
        Assert.Equal(new[] { ("11977-6", "1", new DateTime(2025, 4, 1)), ("11996-6", "2", new DateTime(2025, 5, 1)), ("49051-6", "38.5", new DateTime(2025, 3, 1, 10, 0, 0)) },
            cat1.AssessmentPerformed.Select(a => (a.ActivityCode.Code, a.Result.Value, a.EffectiveTime.Low)).OrderBy(a => a.Code));

        // A blood pressure with no "/" gives no diastolic result; decimals keep their point, and pounds become grams.
        Assert.Equal(new[] { ("8462-4", null), ("8302-2", "64.5"), ("29463-7", "68265.65") }, cat1.PhysicalExamsPerformed.Select(p => (p.ActivityCode.Code, p.Result?.Value)));

        // PatientRoot is the view the measures read, built from the finished Cat1 record.
        var patient = new PatientRoot(cat1);
        Assert.Equal(2, patient.EncountersPerformed.Count());
        Assert.NotEmpty(patient.Diagnosis);
        // Of the four result activities, the measure view lists three as lab tests performed; the
        // "E. coli" result is not among them.
        Assert.Equal(new[] { "7.1", null, "7.4" }, patient.LaboratoryTestPerformed.Select(r => r.Result?.Value));
        Assert.Single(patient.MedicationsActive);
    }
}
