/*
 * Plain code and name pair in which both strings start empty rather than null.
 */
namespace Extractor.Core.Domain;

public class GenderIdentity
{
    public GenderIdentity()
    {
        Code = string.Empty;
        Name = string.Empty;
    }

    public string Code { get; set; }
    public string Name { get; set; }
}
