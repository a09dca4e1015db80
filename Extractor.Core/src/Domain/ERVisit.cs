/*
 * Represents an emergency visit whose interval runs from AdmissionTimestamp to DepartureTime. It
 * also carries disposition constants and helpers that flag transfers and records whose departure
 * comes before admission.
 */
namespace Extractor.Core.Domain;

public class ERVisit : Entity<string>, IVisitEntity, IHealthEvent
{
    public const string Expired = "E";
    public const string Admit = "A";
    public const string Discharge = "D";
    public const string Transfer = "T";

    public ERVisit()
    {
        DispositionOfCare = string.Empty;
        VisitId = string.Empty;
    }

    public DateTime? DecisionToAdmitDate { get; set; }
    public string DispositionOfCare { get; set; }
    public DateTime AdmissionTimestamp { get; set; }
    public DateTime DepartureTime { get; set; }
    public string Transferred { get; set; }

    public bool IsTransferred()
    {
        // Only the exact string "1" counts as transferred; null, empty or any other value gives
        // false.
        return Transferred == "1";
    }

    public Visit Visit { get; set; }
    public string VisitId { get; set; }
    public DateTime Low => AdmissionTimestamp;
    public DateTime? High => DepartureTime;
    public string FileNumber => "9009080";

    public bool IsMerged()
    {
        // DepartureTime is not nullable, so High always has a value and this reduces to departure
        // earlier than admission.
        return High != null && High.Value < Low;
    }
}
