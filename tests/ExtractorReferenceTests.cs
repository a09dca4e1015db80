/*
 * Tests the host's audit log, reference lookups and unit mappings. Audit events are written
 * through IAuditLog, then read back by MediatR AuditQuery requests with filters, sorting and
 * paging. Codes and measures are read from a tenant's reference SQLite file, which is chosen by
 * the tenant's reporting program once the tenant is saved and selected in a scope. Lab units and
 * measurement types are mapped by services taken from the host.
 */
using System.Text.Json;
using Cqm.Models.Onc;
using Cqm.Models.Vsac;
using Cqm.Shared.Audit;
using Dapper;
using Extractor.Core.Models;
using Extractor.Core.Services;
using Extractor.Infrastructure.Services;
using MediatR;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Extractor.Tests;

public class ExtractorReferenceTests : IAsyncLifetime
{
    private const string Cpt = "2.16.840.1.113883.6.12";
    private const string Loinc = "2.16.840.1.113883.6.1";
    private const string Snomed = "2.16.840.1.113883.6.96";
    /// <summary>
    /// xUnit makes a class instance per test, so each test gets a fresh host, disposed in
    /// DisposeAsync.
    /// </summary>
    private readonly TestHost host = new();

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync() => await host.DisposeAsync();

    /// <summary>
    /// All events use the same user. minutesAgo sets EventDateTime back from now, so the events
    /// below run 3, 2, 1 and 0 minutes old, oldest first.
    /// </summary>
    private AuditEvent NewEvent(string tenant, string @event, AuditType type, int minutesAgo) => new("jdoe", tenant)
    {
        Event = @event,
        Type = type,
        Category = AuditEventCategory.Authentication,
        Description = @event,
        EventDateTime = DateTimeOffset.UtcNow.AddMinutes(-minutesAgo)
    };

    [Fact]
    public async Task AuditEventIsWrittenWithItsHashAndFoundByFiltersAndPages()
    {
        var log = host.Services.GetRequiredService<IAuditLog>();
        var login = NewEvent("t1", "login", AuditType.Login, 3);
        await log.Audit(login);
        await log.Audit(NewEvent("t1", "logout", AuditType.Logout, 2));
        await log.Audit(NewEvent("t1", "login again", AuditType.Login, 1));
        await log.Audit(NewEvent("t2", "login", AuditType.Login, 0));

        // Audit upper-cases Event and sets SecurityHash on the object passed in, so the caller's
        // own event shows both.
        Assert.Equal("LOGIN", login.Event);
        Assert.Equal(login.CalculateHash(), login.SecurityHash);

        var mediator = host.Services.GetRequiredService<IMediator>();
        // Event "log" and UserName "jd" match by part regardless of case. With tenant t1 and the
        // Login type, only the two t1 logins remain, oldest first.
        var logins = await mediator.Send(new AuditQuery { TenantId = "t1", Event = "log", Type = AuditType.Login, UserName = "jd", PageNumber = 1, PageSize = 10, SortBy = AuditQuerySort.TimeAscending });
        Assert.Equal(new[] { "LOGIN", "LOGIN AGAIN" }, logins.Results.Select(e => e.Event));
        Assert.Equal(login.SecurityHash, logins.Results[0].SecurityHash);

        // Three t1 events at one per page make three pages. LOGOUT is the middle event in time, so
        // page 2 shows it whichever way the default sort runs.
        var second = await mediator.Send(new AuditQuery { TenantId = "t1", PageNumber = 2, PageSize = 1 });
        Assert.Equal("LOGOUT", Assert.Single(second.Results).Event);
        Assert.Equal(2, second.Page);
        Assert.Equal(3, second.TotalPages);
        // No event lies a day in the future, so a FromDateTime of tomorrow returns nothing.
        Assert.Empty((await mediator.Send(new AuditQuery { Category = AuditEventCategory.Authentication, FromDateTime = DateTime.UtcNow.AddDays(1), PageNumber = 1, PageSize = 10 })).Results);
    }

    private void AddReference(string file, params CodeRootRef[] codes)
    {
        // Writes straight into the reference file under the host's content root; each row's Id
        // joins code and code system with "_".
        using var conn = new SqliteConnection($"Data Source={Path.Combine(host.ContentRoot, "data", file)}");
        foreach (var code in codes)
            conn.Execute("INSERT INTO CodeRootRefs (Id, Data) VALUES (@Id, @Data)", new { Id = $"{code.Code}_{code.CodeSystem}", Data = JsonSerializer.Serialize(code) });
        // Each call also adds one measure row, which the code lookup test reads back by its id.
        conn.Execute("INSERT INTO MeasureRootRefs (Data) VALUES (@Data)", new { Data = JsonSerializer.Serialize(new MeasureRootRef { MeasureId = "CMS122v13", Target = MeasureTarget.EP }) });
    }

    private T InTenantScope<T>(IServiceScope scope, string tenantId, ReportingProgram program) where T : notnull
    {
        // The tenant must be saved before SetTenant selects it. Services resolved afterwards in
        // this scope then read that tenant's reference file.
        Assert.True(scope.ServiceProvider.GetRequiredService<ITenantService>().UpdateTenant(ExtractorSettingsTests.NewTenant(tenantId, program), out _));
        scope.ServiceProvider.GetRequiredService<ITenantProvider>().SetTenant(tenantId);
        return scope.ServiceProvider.GetRequiredService<T>();
    }

    [Fact]
    public void CodeIsLookedUpAcrossCodeSystemsInTheTenantsReferenceDatabase()
    {
        AddReference("reference.sqlite",
            new CodeRootRef { Code = "99213", CodeSystem = Cpt, Name = "Office visit" },
            new CodeRootRef { Code = "8480-6", CodeSystem = Loinc, Name = "Systolic" });

        using (var scope = host.Services.CreateScope())
        {
            var codes = InTenantScope<SQLiteDBCodeSetService>(scope, "t1", ReportingProgram.ECQM);
            // A code is found when one of the listed code systems holds it. "99213" is stored only
            // under Cpt, so the next line, with Snomed and Loinc, gives null.
            Assert.Equal("Office visit", codes.GetCodeSetByCode("99213", Snomed, Cpt).Name);
            Assert.Null(codes.GetCodeSetByCode("99213", Snomed, Loinc));
            // "1234" is not stored and is left out without error. The result is sorted because its
            // order is not relied on; descending puts "99213" ahead of "8480-6".
            Assert.Equal(new[] { "99213", "8480-6" }, codes.GetCodeSetByCode(new[] { "99213", "8480-6", "1234" }, Cpt, Loinc).Select(c => c.Code).OrderByDescending(c => c));
            // With no code system given, the lookup throws.
            Assert.Throws<ArgumentNullException>(() => codes.GetCodeSetByCode("99213"));
            Assert.Equal(MeasureTarget.EP, scope.ServiceProvider.GetRequiredService<SQLiteDBMeasureService>().GetMeasureById("CMS122v13").Target);
        }

        // A UDS+ tenant reads reference-uds.sqlite, which holds nothing yet.
        using (var scope = host.Services.CreateScope())
            Assert.Null(InTenantScope<SQLiteDBCodeSetService>(scope, "t2", ReportingProgram.UDSPlus).GetCodeSetByCode("99213", Cpt));
    }

    [Fact]
    public void LabUnitsAndMeasurementTypesAreMappedFromTheResources()
    {
        var labUnits = host.Services.GetRequiredService<ILabUnitService>();
        // Keys are held upper-case, as the pair below shows, so "mg/dl" maps to the stored
        // spelling "mg/dL"; an unknown unit gives null.
        Assert.Equal("mg/dL", labUnits.GetLabUnit("mg/dl"));
        Assert.Null(labUnits.GetLabUnit("furlongs"));
        Assert.Contains(("MMOL/L", "mmol/L"), labUnits.GetAllLabUnits());

        var types = host.Services.GetRequiredService<IMeasurementTypeService>();
        // A measurement type code maps to its unit; an unknown code gives null.
        Assert.Equal("lb", types.GetMeasurementTypeUnit("wt"));
        Assert.Null(types.GetMeasurementTypeUnit("XX"));
    }
}
