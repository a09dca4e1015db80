namespace Extractor.Core.Domain;

public class SexualOrientation
{
    public SexualOrientation()
    {
        Code = string.Empty;
        Name = string.Empty;
    }

    public DateTime DateEntered { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
}
