using Cqm.Services;
using Raven.Client.Documents;

namespace Extractor.Host;

public static class ServicesRegistration
{
    /// <summary>
    /// The document store and the reference data services that read it. Each service is also
    /// registered as itself, so it stays reachable where another part binds the same interface
    /// (the Extractor binds ICodeSetService to the tenant's reference database).
    /// </summary>
    public static void AddCqmServices(this IServiceCollection services)
    {
        services.AddMemoryCache();
        services.AddSingleton<IDocumentStore, DocumentStore>();
        services.AddSingleton<RavenDBMeasureService>();
        services.AddSingleton<RavenDBCodeSetService>();
        services.AddSingleton<RavenDBValueSetService>();
        services.AddSingleton<IMeasureService>(sp => sp.GetRequiredService<RavenDBMeasureService>());
        services.AddSingleton<IValueSetService>(sp => sp.GetRequiredService<RavenDBValueSetService>());
        services.AddSingleton<IProviderService, ProviderService>();
        services.AddSingleton<ICat1RootRefMergeService, Cat1RootRefMergeService>();
    }
}
