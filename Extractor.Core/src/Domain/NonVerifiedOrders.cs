namespace Extractor.Core.Domain;

public class NonVerifiedOrders : Entity<string>, IHealthEvent
{
    public DateTime OrderDate { get; set; }


    public DateTime Low => OrderDate;

    /// <summary>
    /// A single moment: it ends when it begins.
    /// </summary>
    public DateTime? High => Low;

    public string FileNumber => "53.1";

    public string RxNorm { get; set; }

    public override string ToString()
    {
        return $"OrderDate: {OrderDate}, Drug:{RxNorm}";
    }
}
