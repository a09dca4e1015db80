/*
 * Enums for a measure's subject kind and scoring method, each defaulting to None.
 */
namespace Cqm.Models.Core
{
    public enum MeasureSubject{
        None,
        Patient,
        Episode
    }
    public enum MeasureScoring
    {
        None,
        Proportion,
        ContinuousVariable,
        Ratio,
        Cohort
    }
}
