/*
 * Exercises the tenant and settings services resolved from a per-test TestHost, plus the static
 * TimeRange and PasswordEncryption helpers. Tenant tests save, read, page and delete tenants and
 * their providers through ITenantService. They also check the rule that refuses a second tenant on
 * a server already used for the same reporting program. Settings tests read the default extraction
 * schedule, overwrite it and check that it is persisted to a SQLite file under the host's content
 * root. xUnit builds a new class instance, and so a new host, for every test, and IAsyncLifetime
 * disposes it afterwards.
 */
using Cqm.Shared.Models;
using Extractor.Core;
using Extractor.Core.Models;
using Extractor.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Extractor.Tests;

public class ExtractorSettingsTests : IAsyncLifetime
{
    private readonly TestHost host = new();
    private ITenantService Tenants => host.Services.GetRequiredService<ITenantService>();

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync() => await host.DisposeAsync();

    /// <summary>
    /// Every tenant built here has the same address, port and namespace, so two of them share a
    /// server unless the program differs. The name is "Clinic " plus the id, giving "Clinic t1" for
    /// t1.
    /// </summary>
    internal static Tenant NewTenant(string id, ReportingProgram program = ReportingProgram.ECQM) => new()
    {
        Id = id,
        Name = "Clinic " + id,
        Server = new Server { IpAddress = "10.0.0.1", Port = 1972, NameSpace = "RPMS", UserName = "cqm", ServerType = ServerType.IRIS, ReportingProgram = program },
        Institution = new Institution { Name = "Clinic", NPI = "1234567893" }
    };

    [Fact]
    public void TenantIsSavedWithItsServerAndInstitution()
    {
        // UpdateTenant reports success through its return value and sets error to an empty string
        // when it succeeds.
        Assert.True(Tenants.UpdateTenant(NewTenant("t1"), out var error));
        Assert.Equal(string.Empty, error);

        var tenant = Tenants.GetTenant("t1");
        Assert.Equal(("10.0.0.1", 1972, "RPMS", ServerType.IRIS), (tenant.Server.IpAddress, tenant.Server.Port, tenant.Server.NameSpace, tenant.Server.ServerType));
        Assert.Equal(("Clinic", "1234567893"), (tenant.Institution.Name, tenant.Institution.NPI));
        Assert.Equal("Clinic t1", Assert.Single(Tenants.GetTenants()).Name);

        Tenants.DeleteTenant("t1");
        Assert.Empty(Tenants.GetTenants());
    }

    [Fact]
    public void SecondTenantOnTheSameServerAndProgramIsRefused()
    {
        Assert.True(Tenants.UpdateTenant(NewTenant("t1"), out _));

        // t2 differs from t1 only by id, so it claims the same server for the same ECQM program
        // and is refused with INVALID_SERVER.
        Assert.False(Tenants.UpdateTenant(NewTenant("t2"), out var error));
        Assert.Equal("INVALID_SERVER", error);
        // The tenant itself may be saved again, and the same server serves another program.
        Assert.True(Tenants.UpdateTenant(NewTenant("t1"), out _));
        Assert.True(Tenants.UpdateTenant(NewTenant("t3", ReportingProgram.UDSPlus), out _));
    }

    [Fact]
    public void TenantProvidersAreAddedPagedAndDeleted()
    {
        foreach (var id in new[] { "1", "2", "3" })
            Assert.True(Tenants.AddTenantProvider(new TenantProvider { Id = id, Name = "DOE,JANE", Npi = "123", TenantId = "t1" }));
        // A provider of another tenant, which must not appear in t1's total or page.
        Tenants.AddTenantProvider(new TenantProvider { Id = "4", TenantId = "t2" });

        // With both paging arguments 1, one provider is skipped and one returned. Of t1's
        // providers 1, 2 and 3, only 2 comes back, while total still counts all three.
        var page = Tenants.GetTenantProviders("t1", 1, 1, out var total).ToList();
        Assert.Equal(3, total);
        Assert.Equal("2", Assert.Single(page).Id);

        // Deletion matches on tenant as well as id, so provider 1 under t2 is not found and false
        // is returned.
        Assert.False(Tenants.DeleteTenantProvider(new TenantProvider { Id = "1", TenantId = "t2" }));
        Assert.True(Tenants.DeleteTenantProvider(new TenantProvider { Id = "1", TenantId = "t1" }));
        Assert.Equal(2, Tenants.GetTenantProviderCount("t1"));
    }

    [Fact]
    public void ExtractionScheduleHasADefaultAndIsUpdated()
    {
        var settings = host.Services.GetRequiredService<ISettingsService>();
        // Before any update, the schedule starts at midnight and lasts 23 hours.
        Assert.Equal((TimeSpan.Zero, 23), (settings.GetExtractionSchedule().Start, settings.GetExtractionSchedule().Duration));

        settings.UpdateExtractionSchedule(new TimeRange { Start = new TimeSpan(22, 0, 0), Duration = 4 });
        // The second update replaces the first rather than adding another range.
        settings.UpdateExtractionSchedule(new TimeRange { Start = new TimeSpan(21, 30, 0), Duration = 5 });

        Assert.Equal((new TimeSpan(21, 30, 0), 5), (settings.GetExtractionSchedule().Start, settings.GetExtractionSchedule().Duration));
        Assert.True(File.Exists(Path.Combine(host.ContentRoot, "data", "settings.sqlite")));
    }

    [Fact]
    public void TimeRangeIsActiveThroughYesterdaysWindowPastMidnight()
    {
        // TimeOfDay wraps at midnight, so at 23:30 this is 00:30.
        var inAnHour = DateTime.Now.AddHours(1).TimeOfDay;

        // Today's window opens in an hour; yesterday's, running a full day, still holds now.
        Assert.True(new TimeRange { Start = inAnHour, Duration = 24 }.IsActiveNow());
        // With two hours, yesterday's window ended 21 hours ago and today's has not opened, so the
        // range is inactive.
        Assert.False(new TimeRange { Start = inAnHour, Duration = 2 }.IsActiveNow());
        // Opened an hour ago and lasting two hours, today's window still has an hour to run.
        Assert.True(new TimeRange { Start = DateTime.Now.AddHours(-1).TimeOfDay, Duration = 2 }.IsActiveNow());
    }

    [Fact]
    public void PasswordIsEncryptedWithAFreshIvAndDecrypted()
    {
        var first = PasswordEncryption.EncryptPassword("s3cret!");
        var second = PasswordEncryption.EncryptPassword("s3cret!");

        // Equal plaintexts give different outputs, so whatever varies per call must travel inside
        // the string for DecryptPassword to undo it.
        Assert.NotEqual(first, second);
        Assert.DoesNotContain("s3cret!", first);
        Assert.Equal("s3cret!", PasswordEncryption.DecryptPassword(first));
        Assert.Equal("s3cret!", PasswordEncryption.DecryptPassword(second));
    }
}
