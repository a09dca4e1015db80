using Cqm.Core;
using Cqm.Models.Core;
using Microsoft.Extensions.DependencyInjection;

namespace Extractor.Tests.Builders;

/// <summary>
/// Runs one measure through the engine of the program's own host, over 2024.
/// </summary>
public static class MeasureRun
{
    /// <summary>The aggregate of each of the measure's population sets.</summary>
    public static async Task<List<LogicResultAggregate>> Compute(string measure, params CatBuilder[] patients)
    {
        await using var host = new TestHost();
        var result = host.Services.GetRequiredService<Engine>().Compute(patients.Select(p => p.Build()).ToList(), new List<string> { measure }, MeasuresEngineTests.From, MeasuresEngineTests.To);
        Assert.Null(result.Errors);
        return result.Results.Single().Results;
    }

    /// <summary>Counts of one population set: IPP, DENOM, DENEX, NUMER, DENEXCEP.</summary>
    public static (uint, uint, uint, uint, uint) Counts(LogicResultAggregate a)
        => (a.PatientPopulation?.Count ?? 0, a.Denominator?.Count ?? 0, a.DenominatorExclusion?.Count ?? 0, a.Numerator?.Count ?? 0, a.DenominatorException?.Count ?? 0);
}
