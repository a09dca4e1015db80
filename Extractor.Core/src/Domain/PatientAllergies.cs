/*
 * Allergy record starting at OriginationDate. High is settable and stays null unless assigned, and
 * the constructor creates RxNorms empty.
 */
namespace Extractor.Core.Domain;

public class PatientAllergies : Entity<string>, IHealthEvent
{
    public PatientAllergies()
    {
        RxNorms = new Codes();
    }

    public DateTime OriginationDate { get; set; }
    public Codes RxNorms { get; set; }

    public DateTime Low => OriginationDate;

    public DateTime? High { get; set; }

    public string FileNumber => "120.8";
    public string Reactant { get; set; }

    public override string ToString()
    {
        return $"OriginationDate: {OriginationDate}";
    }
}
