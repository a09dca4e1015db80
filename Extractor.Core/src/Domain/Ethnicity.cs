/*
 * Code and name pair keyed by a long Id, with one named code constant; both strings start empty.
 */
namespace Extractor.Core.Domain;

public class Ethnicity : Entity<long>
{
    public const string AmericanIndian = "1004-1";

    public Ethnicity()
    {
        Code = string.Empty;
        Name = string.Empty;
    }

    public string Code { get; set; }
    public string Name { get; set; }
}
