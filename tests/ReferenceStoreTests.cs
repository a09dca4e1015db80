/*
 * Tests the RavenDB-backed reference services: measures, code sets, value set names, provider
 * search, and Cat1 record merging. Save writes documents straight into per-year databases such as
 * "ecqm.reference.2025". The services, resolved from the host's container, then read those
 * documents back. The asserts show that reads without a year see only the 2025 database, while the
 * year-specific calls reach the 2024 database.
 */
using Cqm.Models.Core;
using Cqm.Models.Onc;
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Cqm.Services;
using Microsoft.Extensions.DependencyInjection;
using Raven.Client.Documents;

namespace Extractor.Tests;

public class ReferenceStoreTests : IAsyncLifetime
{
    private readonly TestHost host = new();
    /// <summary>
    /// Resolved on every access. The cache test disposes this store, after which any read that
    /// reaches the store fails.
    /// </summary>
    private IDocumentStore Store => host.Services.GetRequiredService<IDocumentStore>();

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync() => await host.DisposeAsync();

    /// <summary>
    /// Opens a session on the named database, stores every given document, and commits them
    /// together with one SaveChanges.
    /// </summary>
    private void Save(string database, params object[] documents)
    {
        using var session = Store.OpenSession(database);
        foreach (var document in documents) session.Store(document);
        session.SaveChanges();
    }

    [Fact]
    public void MeasuresAreReadByTargetIdAndPerformanceYear()
    {
        // The 2025 database gets one EP measure and one EH measure; the 2024 database gets one EP
        // measure.
        Save("ecqm.reference.2025", new MeasureRootRef { MeasureId = "CMS122v13", Target = MeasureTarget.EP },
            new MeasureRootRef { MeasureId = "CMS9v14", Target = MeasureTarget.EH });
        Save("ecqm.reference.2024", new MeasureRootRef { MeasureId = "CMS122v12", Target = MeasureTarget.EP });
        var service = host.Services.GetRequiredService<RavenDBMeasureService>();

        // The target filter leaves only CMS9v14 of the two 2025 measures.
        Assert.Equal("CMS9v14", Assert.Single(service.GetMeasuresByTarget(MeasureTarget.EH)).MeasureId);
        Assert.Equal(MeasureTarget.EP, service.GetMeasureById("CMS122v13").Target);
        // Without a year, the lookup does not find the 2024 measure, while the year-specific call
        // below does.
        Assert.Null(service.GetMeasureById("CMS122v12"));
        Assert.NotNull(service.GetMeasureByIdByPerformanceYear("CMS122v12", MeasurePerformanceYear.Year2024));
        // Two matches the count of the 2025 database alone, so the 2024 measure is not included.
        Assert.Equal(2, service.GetMeasures().Count);
        Assert.Single(service.GetMeasuresByPerformanceYear(MeasurePerformanceYear.Year2024));
    }

    [Fact]
    public void CodeSetLookupByCodeAndSystemIsCachedAndTakesOneSystem()
    {
        var code = new CodeRootRef { Code = "99213", CodeSystem = "2.16.840.1.113883.6.12", Name = "Office visit" };
        // Two documents share the code 99213 but differ in system, so the lookup must match on
        // both.
        Save("ecqm.reference.2025", code, new CodeRootRef { Code = "99213", CodeSystem = "other" });
        var service = host.Services.GetRequiredService<RavenDBCodeSetService>();

        // Assert.Same requires the very instance that was saved, not an equal copy.
        Assert.Same(code, service.GetCodeSetByCode("99213", "2.16.840.1.113883.6.12"));
        Assert.Null(service.GetCodeSetByCode("99214", "2.16.840.1.113883.6.12"));

        // The second read comes from the cache, even after the document is gone from the store.
        Store.Dispose();
        Assert.Same(code, service.GetCodeSetByCode("99213", "2.16.840.1.113883.6.12"));
        // The array overload gives the same single match for one code.
        Assert.Equal(new[] { code }, service.GetCodeSetByCode(new[] { "99213" }, "2.16.840.1.113883.6.12"));
        // Passing more than one code system throws ArgumentException.
        Assert.Throws<ArgumentException>(() => service.GetCodeSetByCode("99213", "a", "b"));
    }

    [Fact]
    public void ValueSetNameIsReadById()
    {
        Save("ecqm.reference.2025", new ValueSetRootRef { Id = "2.16.840.1.113883.3.464.1003.101.12.1001", Name = "Office Visit" });

        Assert.Equal("Office Visit", host.Services.GetRequiredService<RavenDBValueSetService>().GetValueSetName("2.16.840.1.113883.3.464.1003.101.12.1001"));
    }

    [Fact]
    public async Task ProvidersAreFoundByNameOrIdPrefix()
    {
        // Providers are stored per tenant. A search matches either a name prefix ("Smi") or an id
        // prefix ("98"), and another tenant sees none of them.
        var service = host.Services.GetRequiredService<IProviderService>();
        await service.AddProviderAsync("tenant1", new ProviderRoot { Id = "1234567890", Name = "Smith, Ann" });
        await service.AddProviderAsync("tenant1", new ProviderRoot { Id = "9876543210", Name = "Jones, Bob" });

        Assert.Equal("1234567890", Assert.Single(await service.SearchProvidersAsync("tenant1", "Smi")).Id);
        Assert.Equal("Jones, Bob", Assert.Single(await service.SearchProvidersAsync("tenant1", "98")).Name);
        Assert.Empty(await service.SearchProvidersAsync("tenant2", "Smi"));
    }

    [Fact]
    public void MergeKeepsOldProvidersWhoseNpiTheNewRecordLacks()
    {
        // Old NPIs are 1 and 2, and the new record has only NPI 2. The merged list puts the new
        // NPI 2, with its LastName, first, then appends the old NPI 1, which the new record lacks.
        var oldRecord = new Cat1RootRef { Providers = { new ProviderRef { NPI = "1" }, new ProviderRef { NPI = "2" } } };
        var newRecord = new Cat1RootRef { SourceId = "new", Providers = { new ProviderRef { NPI = "2", LastName = "New" } } };

        var merged = host.Services.GetRequiredService<ICat1RootRefMergeService>().Merge(oldRecord, newRecord);

        Assert.Equal(new[] { "2", "1" }, merged.Providers.Select(p => p.NPI));
        Assert.Equal("New", merged.Providers[0].LastName);
        Assert.Equal("new", merged.SourceId);

        // Merging into the old record keeps the newer interventions, allergies and orders too.
        newRecord.InterventionPerformed.Add(new InterventionPerformedRef { SourceId = "i" });
        newRecord.AllergyIntoleranceActivities.Add(new AllergyIntoleranceRef { SourceId = "a" });
        newRecord.OrderActivities.Add(new OrderActivityRef { SourceId = "o" });
        // Built directly rather than taken from the container. MergeWithOld carries the new
        // record's interventions, allergies and orders into the result.
        var mergedOld = new Cat1RootRefMergeService().MergeWithOld(oldRecord, newRecord);
        Assert.Equal(new[] { "i", "a", "o" }, new[] { mergedOld.InterventionPerformed.Single().SourceId, mergedOld.AllergyIntoleranceActivities.Single().SourceId, mergedOld.OrderActivities.Single().SourceId });
    }
}
