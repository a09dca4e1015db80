/*
 * Runs CMS122v12 through the three Engine.Compute overloads on two diabetic patients who differ
 * only in their HbA1c value. Each test builds its own TestHost through WithEngine. The sequence
 * overload returns aggregate counts plus per-patient contributions. The list and queue overloads
 * return results directly and report an unknown id, a bad period or an evaluator exception as
 * errors. An optional throwing evaluator and direct edits to Engine.Measures drive the error
 * paths.
 */
using System.Collections.Concurrent;
using Cqm.Core;
using Cqm.Measures;
using Cqm.Models.Core;
using Extractor.Tests.Builders;
using Microsoft.Extensions.DependencyInjection;

namespace Extractor.Tests;

/// <summary>
/// Engine.Compute in its three forms (a sequence, a list, a queue) over the evaluators the start registers, with CMS122v12
/// (diabetes: most recent HbA1c above 9%) as the measure.
/// </summary>
public class MeasuresEngineTests
{
    /// <summary>
    /// Covers all of 2024 to its last second; HybridMeasureTests uses the same bounds.
    /// </summary>
    internal static readonly DateTime From = new(2024, 1, 1);
    internal static readonly DateTime To = new(2024, 12, 31, 23, 59, 59);
    const string Measure = "CMS122v12";

    /// <summary>
    /// The diagnosis dates from 2020, before the period, and the lab is taken during the 2024-03-01
    /// visit, so only the HbA1c value differs between patients.
    /// </summary>
    static PatientRoot Diabetic(string id, string hba1c) => new CatBuilder(new DateTime(1970, 5, 5), "F", id)
        .Diagnosis("2.16.840.1.113883.3.464.1003.103.12.1001", new DateTime(2020, 1, 1))
        .Encounter("2.16.840.1.113883.3.464.1003.101.12.1001", new DateTime(2024, 3, 1, 9, 0, 0), new DateTime(2024, 3, 1, 9, 30, 0))
        .Lab("2.16.840.1.113883.3.464.1003.198.12.1013", new DateTime(2024, 3, 1, 9, 10, 0), CatBuilder.Value(hba1c))
        .Build();

    /// <summary>
    /// 9.5 is above 9 and puts poor in the numerator; 7.0 leaves good out.
    /// </summary>
    static List<PatientRoot> Patients() => new() { Diabetic("poor", "9.5"), Diabetic("good", "7.0") };

    /// <summary>An evaluator whose population step throws, registered beside the real ones.</summary>
    sealed class FailingEvaluator : MeasureEvaluator
    {
        public FailingEvaluator()
        {
            // The id FAIL lets a test request this evaluator by name beside CMS122v12.
            MeasureId = "FAIL";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new Throwing { Name = "Population1" });
        }

        sealed class Throwing : LogicEvaluator
        {
            /// <summary>
            /// Throws for every patient, so no patient ever lands in this evaluator's populations.
            /// </summary>
            public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
                => throw new InvalidOperationException("broken record");
        }
    }

    /// <summary>
    /// The extra registration adds FailingEvaluator beside the registered evaluators. run executes
    /// before await using disposes the host, so its result must be complete when it returns.
    /// </summary>
    static async Task<T> WithEngine<T>(Func<Engine, T> run, bool failing = false)
    {
        await using var host = new TestHost(failing ? s => s.AddTransient<IMeasureEvaluator, FailingEvaluator>() : null);
        return run(host.Services.GetRequiredService<Engine>());
    }

    [Fact]
    public async Task Compute_counts_populations_and_hands_patients_to_contributions()
    {
        // enableDiagnostics fills ComputeDiagnostics, whose patient total must match the plain
        // one. NOPE is passed to show an unknown id does not produce an error here.
        var result = await WithEngine(e => e.Compute(Patients().AsEnumerable(), new List<string> { Measure, "NOPE" }, From, To, enableDiagnostics: true));

        Assert.Null(result.Compute.Errors);
        Assert.Equal(2, result.Compute.TotalPatients);
        Assert.Equal(2, result.Compute.ComputeDiagnostics.TotalPatients);
        var aggregate = Assert.Single(result.Compute.Results).Results.Single();   // the unknown id is dropped
        // Both patients are in the initial population and denominator, none is excluded, and only
        // poor meets the numerator.
        Assert.Equal((2u, 2u, 0u, 1u), (aggregate.PatientPopulation.Count, aggregate.Denominator.Count, aggregate.DenominatorExclusion.Count, aggregate.Numerator.Count));
        // Aggregates carry no patient list; per-patient outcomes come only through Contributions,
        // in input order.
        Assert.Null(aggregate.Patients);
        var patients = Assert.Single(Assert.Single(result.Contributions).Results).Patients;
        Assert.Equal(new[] { ("poor", true), ("good", false) }, patients.Select(p => (p.PatientId, p.Numerator)));
    }

    [Fact]
    public async Task Compute_skips_a_failing_evaluator_for_the_patient_only()
    {
        var result = await WithEngine(e => e.Compute(Patients().AsEnumerable(), new List<string> { Measure, "FAIL" }, From, To), failing: true);

        Assert.Null(result.Compute.Errors);
        Assert.Equal(2, result.Compute.TotalPatients);
        // The exception is contained per patient and per evaluator: CMS122v12 still counts poor,
        // and FAIL ends with an empty population and no error.
        Assert.Equal(1u, result.Compute.Results.Single(r => r.MeasureId == Measure).Results[0].Numerator.Count);
        Assert.Equal(0u, result.Compute.Results.Single(r => r.MeasureId == "FAIL").Results[0].PatientPopulation.Count);
    }

    [Fact]
    public async Task Compute_reports_missing_or_repeated_evaluators_as_errors()
    {
        // An empty evaluator list yields one error rather than an exception.
        var none = await WithEngine(e => { e.Measures = new List<IMeasureEvaluator>(); return e.Compute(Patients().AsEnumerable(), new List<string> { Measure }, From, To); });
        Assert.Contains("No measure implementations found", Assert.Single(none.Compute.Errors));

        // A second CMS122v12 evaluator gives two implementations for the same MeasureId.
        var repeated = await WithEngine(e => { e.Measures = e.Measures.Append(new Cqm.Measures.EP.CMS122v12Evaluator()).ToList(); return e.Compute(Patients().AsEnumerable(), new List<string> { Measure }, From, To); });
        Assert.Contains("Duplicate measure implementations found for MeasureId " + Measure, Assert.Single(repeated.Compute.Errors));
    }

    [Fact]
    public async Task Compute_over_a_list_counts_and_validates_its_arguments()
    {
        var result = await WithEngine(e => e.Compute(Patients(), new List<string> { Measure }, From, To));
        // The list overload returns errors and results directly, without the Compute wrapper.
        Assert.Null(result.Errors);
        Assert.Equal(1u, result.Results.Single().Results[0].Numerator.Count);

        // An empty measure list is reported as an ArgumentNullException message in Errors.
        Assert.Contains("ArgumentNullException", (await WithEngine(e => e.Compute(Patients(), new List<string>(), From, To))).Errors.Single());
        // From equal to From is a zero-length period and is refused.
        Assert.Contains("Invalid MeasurementPeriod", (await WithEngine(e => e.Compute(Patients(), new List<string> { Measure }, From, From))).Errors.Single());
        // Unlike the sequence overload, the list overload turns an unknown id into an error.
        Assert.Contains("Invalid MeasureId NOPE", (await WithEngine(e => e.Compute(Patients(), new List<string> { Measure, "NOPE" }, From, To))).Errors.Single());
        var failed = await WithEngine(e => e.Compute(Patients(), new List<string> { Measure, "FAIL" }, From, To), failing: true);
        Assert.Contains("broken record", failed.Errors.Single());
        // When the evaluator throws, its message is the single error and no results are returned.
        Assert.Null(failed.Results);
    }

    [Fact]
    public async Task Compute_over_a_queue_reads_until_adding_completes()
    {
        // CompleteAdding marks the queue finished after both patients, so a consumer taking items
        // until adding completes stops after two instead of waiting.
        static BlockingCollection<PatientRoot> Queue()
        {
            var queue = new BlockingCollection<PatientRoot>();
            foreach (var p in Patients()) queue.Add(p);
            queue.CompleteAdding();
            return queue;
        }

        var result = await WithEngine(e => e.Compute(Queue(), new List<string> { Measure }, From, To, enableDiagnostics: true));
        Assert.Null(result.Errors);
        Assert.Equal((2, 2), (result.TotalPatients, result.ComputeDiagnostics.TotalPatients));
        Assert.Equal((2u, 1u), (result.Results.Single().Results[0].Denominator.Count, result.Results.Single().Results[0].Numerator.Count));

        // A reversed period, with To before From, is refused here too.
        Assert.Contains("Invalid MeasurementPeriod", (await WithEngine(e => e.Compute(Queue(), new List<string> { Measure }, To, From))).Errors.Single());
        Assert.Contains("Invalid MeasureId NOPE", (await WithEngine(e => e.Compute(Queue(), new List<string> { "NOPE" }, From, To))).Errors.Single());
        Assert.Contains("broken record", (await WithEngine(e => e.Compute(Queue(), new List<string> { "FAIL" }, From, To), failing: true)).Errors.Single());
    }
}
