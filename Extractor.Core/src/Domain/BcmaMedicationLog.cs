/*
 * Holds one medication action record for a patient. Its event interval collapses to the single
 * ActionDate, so Low and High are always equal, and FileNumber returns a fixed identifier.
 */
namespace Extractor.Core.Domain;

public class BcmaMedicationLog : Entity<string>, IHealthEvent
{
    public BcmaMedicationLog()
    {
        InjectionSite = string.Empty;
        OrderedRxNorm = string.Empty;
        OrderableItemId = string.Empty;
        DispensedRxNorm = string.Empty;
        ActionStatus = string.Empty;
    }

    public string InjectionSite { get; set; }
    public string OrderedRxNorm { get; set; }
    public long PatientId { get; set; }
    public string OrderableItemId { get; set; }
    public DateTime ActionDate { get; set; }
    public string DispensedRxNorm { get; set; }
    public string RouteSNOMED { get; set; }
    public string ActionStatus { get; set; }
    public DateTime Low => ActionDate;
    public DateTime? High => ActionDate;
    public string FileNumber => "53.79";

    public override string ToString()
    {
        return $"Action; {ActionDate}, Status: {ActionStatus}, OrderableItem: {OrderableItemId}";
    }
}
