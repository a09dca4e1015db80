/*
 * Reads measure reference documents from RavenDB, with one database for each performance year;
 * ReferenceDatabase builds each database name. Each method opens a short-lived session on the
 * shared store, runs one query, and disposes the session on return.
 */
using Cqm.Models.Onc;
using Raven.Client.Documents;

namespace Cqm.Services;

public class RavenDBMeasureService : IMeasureService
{   
    /// <summary>
    /// Pattern for the per-year database name; for example, Year2024 fills {0} to give
    /// ecqm.reference.2024.
    /// </summary>
    private const string ReferenceDB = "ecqm.reference.{0}";

    private readonly IDocumentStore store;

    // Constructor injection of IDocumentStore
    public RavenDBMeasureService(IDocumentStore store)
    {
        this.store = store;
    }

    public List<MeasureRootRef> GetMeasuresByTarget(MeasureTarget measureTarget)
    {
        // Fixed to the 2025 database; ToList runs the query before the session is disposed.
        using var session = store.OpenSession(ReferenceDatabase(MeasurePerformanceYear.Year2025));
        var results = session.Query<MeasureRootRef>()                    
                    .Where(m => m.Target == measureTarget).ToList();

        return results;        
    }

    public MeasureRootRef GetMeasureById(string measureId)
    {
        using var session = store.OpenSession(ReferenceDatabase(MeasurePerformanceYear.Year2025));
        // FirstOrDefault yields null when no measure matches, and the ! on the return does not
        // stop callers from receiving that null.
        var results = session.Query<MeasureRootRef>()
            .FirstOrDefault(m => m.MeasureId == measureId);

        return results!;
    }

    public MeasureRootRef GetMeasureByIdByPerformanceYear(
        string measureId, MeasurePerformanceYear performanceYear)
    {
        // Same lookup as GetMeasureById, but against the database of the given year.
        using var session = store.OpenSession(ReferenceDatabase(performanceYear));
        var results = session.Query<MeasureRootRef>()
            .FirstOrDefault(m => m.MeasureId == measureId);

        return results!;
    }

    public List<MeasureRootRef> GetMeasures()
    {
        return GetMeasuresByPerformanceYear(MeasurePerformanceYear.Year2025);
    }

    public List<MeasureRootRef> GetMeasuresByPerformanceYear(MeasurePerformanceYear performanceYear)
    {
        using var session = store.OpenSession(ReferenceDatabase(performanceYear));
        var results = session.Query<MeasureRootRef>().ToList();
        return results;
    }

    private static string ReferenceDatabase(MeasurePerformanceYear performanceYear)
    {
        // Each named year maps to its own database; any other enum value uses the current year
        // from the local clock.
        return performanceYear switch
        {
            MeasurePerformanceYear.Year2023 => string.Format(ReferenceDB, "2023"),
            MeasurePerformanceYear.Year2024 => string.Format(ReferenceDB, "2024"),
            MeasurePerformanceYear.Year2025 => string.Format(ReferenceDB, "2025"),
            MeasurePerformanceYear.Year2026 => string.Format(ReferenceDB, "2026"),
            _ => string.Format(ReferenceDB, DateTime.Now.Year)
        };
    }
}
