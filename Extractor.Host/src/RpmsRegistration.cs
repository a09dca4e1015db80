using Dapper;
using Extractor.Core.Domain;
using Extractor.Core.Services;
using Extractor.Infrastructure.Data;
using Extractor.Infrastructure.Services;

namespace Extractor.Host;

public static class RpmsRegistration
{
    /// <summary>
    /// Connections to a tenant's RPMS server (the repositories are registered with the Extractor),
    /// the readers of the JSON columns its SQL builds, and the extraction of a patient's record
    /// into a Cat I record.
    /// </summary>
    public static void AddRpms(this IServiceCollection services)
    {
        SqlMapper.AddTypeHandler(new JsonTextTypeHandler<Codes>());
        SqlMapper.AddTypeHandler(new JsonTextTypeHandler<Provider>());
        SqlMapper.AddTypeHandler(new JsonTextTypeHandler<List<VDeliveryNewborn>>());
        SqlMapper.AddTypeHandler(new JsonTextTypeHandler<List<VAmiFinding>>());

        services.AddSingleton<ISessionFactoryBuilder, SessionFactoryBuilder>();
        services.AddSingleton<IUnitMapper, UnitMapper>();
        services.AddTransient<IExtractionService, ExtractionService>();
    }
}
