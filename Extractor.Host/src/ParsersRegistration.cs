using Cqm.Services;
using Cqm.Parsers.Onc;
using Cqm.Parsers.Qrda.Cat1;
using Cqm.Parsers.Vsac;

namespace Extractor.Host;

public static class ParsersRegistration
{
    /// <summary>
    /// The QRDA Cat I, HQMF and VSAC value set parsers; the Cat I parser reads value sets from the
    /// document store's reference data.
    /// </summary>
    public static void AddParsers(this IServiceCollection services)
    {
        services.AddSingleton(sp => new Cat1R4V8Parser(sp.GetRequiredService<RavenDBCodeSetService>()));
        services.AddSingleton<HqmfParser>();
        services.AddSingleton(sp => new ValueSetParser(sp.GetRequiredService<ILoggerFactory>().CreateLogger<ValueSetParser>()));
    }
}
