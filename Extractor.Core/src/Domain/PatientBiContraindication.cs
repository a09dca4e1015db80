/*
 * Contraindication noted on DateNoted with a CVX code and reasons. High is settable and starts
 * null, and Snomeds is not created here, so it stays null until assigned.
 */
namespace Extractor.Core.Domain;

public class PatientBiContraindication : Entity<string>, IHealthEvent
{
    public DateTime DateNoted { get; set; }
    public string CVXCode { get; set; }


    public DateTime Low => DateNoted;

    public DateTime? High { get; set; }

    public string FileNumber => "9002084.11";
    public string Reason { get; set; }
    public string ReasonText { get; set; }
    public Codes Snomeds { get; set; }

    public override string ToString()
    {
        return $"Id: {Id},CVXCode: {CVXCode},DateNoted: {DateNoted}";
    }
}
