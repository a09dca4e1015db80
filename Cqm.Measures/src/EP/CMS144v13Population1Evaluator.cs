namespace Cqm.Measures.EP
{
    /// <summary>
    /// CMS144v13 keeps the population logic of CMS144v12: the same value sets, age, encounters,
    /// exclusions, beta-blocker numerator and exceptions.
    /// </summary>
    public class CMS144v13Population1Evaluator : CMS144v12Population1Evaluator
    {
    }
}
