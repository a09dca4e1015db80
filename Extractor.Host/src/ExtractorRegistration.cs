using Cqm.Services;
using Cqm.Shared.Audit;
using Cqm.Shared.Models;
using Dapper;
using Extractor.Core.Models;
using Extractor.Core.Repositories;
using Extractor.Core.Services;
using Extractor.Core.Translators;
using Extractor.Infrastructure.Audit;
using Extractor.Infrastructure.Data;
using Extractor.Infrastructure.Services;
using Microsoft.Data.Sqlite;

namespace Extractor.Host;

public static class ExtractorRegistration
{
    /// <summary>
    /// Tenants, settings, audit and reference data in SQLite under data/, the resources' lab units
    /// and measurement types, the translators and the repositories. The translators look codes up
    /// through ICodeSetService in the tenant's reference.sqlite, so they are resolved inside a scope
    /// whose tenant is set; IMeasureService stays on the document store.
    /// </summary>
    public static void AddExtractor(this IServiceCollection services, IHostEnvironment env)
    {
        SqlMapper.AddTypeHandler(new JsonTypeHandler<Server>());
        SqlMapper.AddTypeHandler(new JsonTypeHandler<Institution>());
        SqlMapper.AddTypeHandler(new JsonTypeHandler<TimeRange>());
        EnsureReferenceDatabases(Path.Combine(env.ContentRootPath, "data"));

        services.AddSingleton<ITenantService, SqliteTenantService>();
        services.AddSingleton<ISettingsService, SqliteSettingsService>();
        services.AddScoped<ITenantProvider, ScopedTenantProvider>();
        services.AddScoped<SQLiteDBCodeSetService>();
        services.AddScoped<ICodeSetService>(sp => sp.GetRequiredService<SQLiteDBCodeSetService>());
        services.AddScoped<SQLiteDBMeasureService>();
        services.AddSingleton<IAuditLog, SQLiteAuditLog>();
        services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblyContaining<AuditQueryHandler>());
        services.AddSingleton<ILabUnitService, LabUnitService>();
        services.AddSingleton<IMeasurementTypeService, MeasurementTypeService>();
        services.AddSingleton<ICodeMapper, CodeMapper>();
        services.AddTranslators();
        services.AddTransient<IVisitRepository, VisitRepository>();
        services.AddTransient<IPatientRepository, PatientRepository>();
    }

    /// <summary>
    /// A new install gets empty reference databases with the tables the reference services read.
    /// </summary>
    private static void EnsureReferenceDatabases(string dataPath)
    {
        foreach (var file in new[] { "reference.sqlite", "reference-uds.sqlite" })
        {
            using var conn = new SqliteConnection($"Data Source={Path.Combine(dataPath, file)}");
            conn.Execute("CREATE TABLE IF NOT EXISTS CodeRootRefs (Id TEXT PRIMARY KEY, Data TEXT); CREATE TABLE IF NOT EXISTS MeasureRootRefs (Data TEXT);");
        }
    }
}
