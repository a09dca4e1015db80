/*
 * Tests the RPMS patient and visit repositories against a SQLite namespace that LoadRpms builds in
 * the host's content root from a schema script and a rows script. The same helper supplies the
 * tenant used by ExtractionTests. The asserts pin down patient listing, the visit and child lists
 * loaded for one patient, the lookback windows for past labs and immunizations, per-visit dental
 * codes, and the failure for an unknown id.
 */
using Cqm.Shared.Models;
using Extractor.Core;
using Extractor.Core.Models;
using Extractor.Core.Repositories;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Extractor.Tests;

public class RpmsRepositoryTests : IAsyncLifetime
{
    /// <summary>
    /// The performance period is 2025, ending at its last second so that visits on December 31 are
    /// included.
    /// </summary>
    private static readonly DateTime Start = new(2025, 1, 1);
    private static readonly DateTime End = new(2025, 12, 31, 23, 59, 59);
    private readonly TestHost host = new();
    private IPatientRepository Patients => host.Services.GetRequiredService<IPatientRepository>();

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync() => await host.DisposeAsync();

    /// <summary>
    /// A tenant whose RPMS server is this machine, its namespace a SQLite file in the folder made
    /// from the schema script and tests/rpms-rows.sql, its password stored encrypted.
    /// </summary>
    internal static Tenant LoadRpms(string folder)
    {
        // Tenant.NameSpace keeps this bare path, and ".sqlite" is added only for the file the
        // connection opens.
        var nameSpace = Path.Combine(folder, "rpms");
        // Pooling=False closes the file when the connection is disposed, instead of keeping it in
        // a pool.
        using (var conn = new SqliteConnection($"Data Source={nameSpace}.sqlite;Pooling=False"))
        {
            conn.Open();
            using var command = conn.CreateCommand();
            // Both scripts run as one command, with the schema first so the tables exist before
            // the rows are inserted.
            command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "rpms-schema.sql"))
                                  + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "rpms-rows.sql"));
            command.ExecuteNonQuery();
        }

        // The default race and ethnicity codes are the ones reported when the RPMS data has none.
        return new Tenant
        {
            Id = "t1",
            Name = "Clinic",
            DefaultRaceCode = "2106-3",
            DefaultEthinicityCode = "2186-5",
            Server = new Server { IpAddress = "127.0.0.1", Port = 1972, NameSpace = nameSpace, UserName = "cqm", Password = PasswordEncryption.EncryptPassword("secret"), ServerType = ServerType.IRIS },
            Institution = new Institution { Name = "Clinic", NPI = "1234567893" }
        };
    }

    [Fact]
    public async Task PatientsWithVisitsInTheRangeAreListed()
    {
        var tenant = LoadRpms(host.ContentRoot);

        var patients = await Patients.GetPatientListByVisitDate(tenant, Start, End);

        // Each list item is a (patient id, "LAST,FIRST" name) pair, ordered here by id.
        Assert.Equal(new[] { (1L, "DOE,JOHN"), (2L, "ROE,JANE") }, patients.OrderBy(p => p.Item1));
    }

    [Fact]
    public async Task PatientIsLoadedWithVisitsListsAndLookbackWindows()
    {
        var tenant = LoadRpms(host.ContentRoot);

        var patient = await Patients.GetPatientById(tenant, "1", Start, End);

        Assert.Equal(("1", "DOE,JOHN", "M", new DateTime(1960, 5, 1)), (patient.Id, patient.FullName, patient.Sex, patient.DateOfBirth));
        var visit = Assert.Single(patient.Visits);
        Assert.Equal(("10", new DateTime(2025, 3, 1, 10, 0, 0)), (visit.Id, visit.VisitDate));
        Assert.Equal(new[] { "1234567893" }, visit.Providers);
        var cpt = Assert.Single(visit.VCpts);
        Assert.Equal(("99213", "DOC,ANNA", "1234567893"), (cpt.CptCode, cpt.Provider.Name, cpt.Provider.Npi));
        Assert.Equal(new[] { "44054006", "E11.9" }, Assert.Single(visit.PurposeOfVisits).PovCodes);
        var lab = Assert.Single(visit.VLabs);
        Assert.Equal(("4548-4", "7.1", "%"), (lab.Loinc, lab.Results, lab.Units));
        Assert.Equal("140", Assert.Single(visit.Immunizations).ImmunizationCode);
        Assert.Equal("860975", Assert.Single(visit.VMedications).RxNorm);
        // The CPT entry links back to the very visit object that holds it, not to a copy.
        Assert.Same(visit, cpt.Visit);
        var problem = Assert.Single(patient.Problems);
        Assert.Equal(("E11.9", "44054006"), (problem.DiagnosisCode, problem.SnomedConceptCode));

        // Labs look back five years before the period's end up to its start; immunizations take
        // everything up to the start.
        Assert.Equal("301", Assert.Single(patient.PastLabs).Id);
        // Immunizations at patient level use their own window, so this one (id 401) is separate
        // from the visit's code 140.
        Assert.Equal("401", Assert.Single(patient.Immunizations).Id);
    }

    [Fact]
    public void EachVisitKeepsItsDentalCodeWhenVisitsShareIt()
    {
        var tenant = LoadRpms(host.ContentRoot);

        // Starting in 2024 brings in both visits. Each visit must come back with only its own
        // dental code row, 800 or 801.
        var visits = host.Services.GetRequiredService<IVisitRepository>().GetVisitsByPatientandDateRange(tenant, "1", new DateTime(2024, 1, 1), End);

        Assert.Equal(new[] { ("10", "800"), ("11", "801") }, visits.OrderBy(v => v.Id).Select(v => (v.Id, Assert.Single(v.VDentalCodes).Id)));
    }

    [Fact]
    public async Task UnknownPatientFailsAsQuerySingleDoes()
    {
        var tenant = LoadRpms(host.ContentRoot);

        // A missing id throws InvalidOperationException, the exception Dapper's QuerySingle raises
        // when no row comes back.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Patients.GetPatientById(tenant, "999", Start, End));
    }
}
