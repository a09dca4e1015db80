using Cqm.Core;
using Cqm.Measures;

namespace Extractor.Host;

/// <summary>
/// The measure engine with every measure evaluator in the Cqm.Measures build.
/// </summary>
public static class MeasuresRegistration
{
    /// <summary>
    /// Registers each concrete IMeasureEvaluator of Cqm.Measures once, and the Engine over them.
    /// Both are transient: evaluators keep per-patient state, so each engine gets its own.
    /// </summary>
    public static void AddMeasures(this IServiceCollection services)
    {
        foreach (var type in typeof(IMeasureEvaluator).Assembly.GetTypes()
                     .Where(t => t.IsClass && !t.IsAbstract && typeof(IMeasureEvaluator).IsAssignableFrom(t)))
        {
            services.AddTransient(typeof(IMeasureEvaluator), type);
        }
        services.AddTransient(sp => new Engine(sp.GetServices<IMeasureEvaluator>(), sp.GetRequiredService<ILoggerFactory>().CreateLogger<Engine>()));
    }
}
