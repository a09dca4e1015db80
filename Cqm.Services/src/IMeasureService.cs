/*
 * Declares queries that return MeasureRootRef items by target, by id, or by performance year.
 * RavenDBMeasureService implements it, and its methods without a year argument read the 2025 data.
 */
using Cqm.Models.Onc;

namespace Cqm.Services;

public interface IMeasureService
{
    List<MeasureRootRef> GetMeasuresByTarget(MeasureTarget measureTarget);
    MeasureRootRef GetMeasureById(string measureId);
    MeasureRootRef GetMeasureByIdByPerformanceYear(string measureId, MeasurePerformanceYear performanceYear);
    List<MeasureRootRef> GetMeasures();
    List<MeasureRootRef> GetMeasuresByPerformanceYear(MeasurePerformanceYear performanceYear);
}
