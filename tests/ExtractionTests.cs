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
    private const string OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    private const string Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";
    private const string HbA1c = "2.16.840.1.113883.3.464.1003.198.12.1013";
    private const string Metformin = "2.16.840.1.113883.3.464.1003.196.12.1001";
    private readonly TestHost host = new();

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync() => await host.DisposeAsync();

    private void AddCode(string code, string codeSystem, string category, string valueSet)
    {
        using var conn = new SqliteConnection($"Data Source={Path.Combine(host.ContentRoot, "data", "reference.sqlite")}");
        var root = new CodeRootRef { Code = code, CodeSystem = codeSystem, Measures = { new MeasureQdmRef { Measure = "CMS122v13", QdmCategory = category, ValueSet = valueSet } } };
        conn.Execute("INSERT INTO CodeRootRefs (Id, Data) VALUES (@Id, @Data)", new { Id = $"{code}_{codeSystem}", Data = JsonSerializer.Serialize(root) });
    }

    [Fact]
    public async Task RpmsPatientBecomesACat1RecordThatTheMeasuresRead()
    {
        var tenant = RpmsRepositoryTests.LoadRpms(host.ContentRoot);
        Assert.True(host.Services.GetRequiredService<ITenantService>().UpdateTenant(tenant, out _));
        AddCode("99213", "2.16.840.1.113883.6.12", "Encounter", OfficeVisit);
        AddCode("44054006", "2.16.840.1.113883.6.96", "Condition/Diagnosis/Problem", Diabetes);
        AddCode("4548-4", "2.16.840.1.113883.6.1", "Laboratory Test", HbA1c);
        AddCode("860975", "2.16.840.1.113883.6.88", "Medication", Metformin);
        AddCode("9999", "2.16.840.1.113883.3.221.5", "Patient Characteristic Payer", "2.16.840.1.114222.4.11.3591");
        var extraction = host.Services.GetRequiredService<IExtractionService>();

        Assert.Equal(2, (await extraction.GetPatientsAsync(tenant, new DateTime(2025, 1, 1), new DateTime(2025, 12, 31))).Count());
        var cat1 = await extraction.GenerateCat1Async(tenant, 1, new DateTime(2025, 1, 1), new DateTime(2025, 12, 31, 23, 59, 59), MeasureTarget.EP);

        // Race and ethnicity are missing in RPMS, so the tenant's defaults are reported.
        Assert.Equal(("1", "JOHN", "DOE", "M", "2106-3", "2186-5"),
            (cat1.Patient.PatientId, cat1.Patient.Name.Given, cat1.Patient.Name.Family, cat1.Patient.AdministrativeGenderCode, cat1.Patient.RaceCode, cat1.Patient.EthnicGroupCode));
        Assert.Equal("9999", Assert.Single(cat1.Patient.Payers).ActivityCode.Code);
        var encounter = Assert.Single(cat1.Encounters);
        Assert.Equal(("99213", OfficeVisit), (encounter.ActivityCode.Code, encounter.ActivityCode.ValueSets.Single()));
        Assert.All(cat1.Diagnosis, d => Assert.Equal(("44054006", Diabetes), (d.ActivityCode.Code, d.ActivityCode.ValueSets.Single())));
        // The lab of the visit and the past lab of the year before the period.
        Assert.Equal(2, cat1.ResultActivities.Count);
        Assert.All(cat1.ResultActivities, r => Assert.Equal(("4548-4", HbA1c), (r.ActivityCode.Code, r.ActivityCode.ValueSets.Single())));
        Assert.Equal(("860975", Metformin), (Assert.Single(cat1.Medications).ActivityCode.Code, cat1.Medications[0].ActivityCode.ValueSets.Single()));

        var patient = new PatientRoot(cat1);
        Assert.Single(patient.EncountersPerformed);
        Assert.NotEmpty(patient.Diagnosis);
        Assert.Equal(new[] { "7.1", "7.4" }, patient.LaboratoryTestPerformed.Select(r => r.Result.Value));
        Assert.Single(patient.MedicationsActive);
    }
}
