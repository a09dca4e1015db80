/*
 * Entity pairing one SNOMED code with its Visit; Snomed starts as an empty string.
 */
namespace Extractor.Core.Domain;

public class VisitFaceToFace : Entity<string>
{
    public VisitFaceToFace()
    {
        Snomed = string.Empty;
    }



    public string Snomed { get; set; }
    public Visit Visit { get; set; }

    public override string ToString()
    {
        return "Snomed:" + Snomed;
    }
}
