namespace Cqm.Measures
{
    /// <summary>
    /// How the observations of a continuous variable or ratio measure fold into one result.
    /// Unknown is unset.
    /// </summary>
    public enum MeasureObservationOp
    {
        Unknown,
        Sum,
        Count,
        Average,
        Median
    }

    /// <summary>
    /// Which observation list a value belongs to: the measure population's, the numerator's or the
    /// denominator's.
    /// </summary>
    public enum MeasureObservationType
    {
        MSRPL,
        NUMER,
        DENOM
    }
}
