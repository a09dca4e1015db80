/*
 * Provider entry whose Name is held as "last,first" and split on demand; Index converts the string
 * Id to a long.
 */
namespace Extractor.Core.Models;

public class TenantProvider
{
    public TenantProvider()
    {
        Name = string.Empty;
        Npi = string.Empty;
        TenantId = string.Empty;
    }

    /// <summary>
    /// Convert.ToInt64 returns 0 for a null Id and throws FormatException for non-numeric text.
    /// </summary>
    public long Index => Convert.ToInt64(Id);

    public string Id { get; set; }
    public string Name { get; set; }
    public string Npi { get; set; }

    public string TenantId { get; set; }

    public string FirstName
    {
        get
        {
            if (string.IsNullOrEmpty(Name)) return "";
            var name = Name.Trim();
            var names = name.Split(',');
            // " DOE , JANE " gives last name "DOE" and first name "JANE"; without a comma, the
            // first name is empty.
            return names is { Length: > 1 } ? names[1].Trim() : "";
        }
    }

    public string LastName
    {
        get
        {
            if (string.IsNullOrEmpty(Name)) return "";
            var name = Name.Trim();
            var names = name.Split(',');
            return names is { Length: > 0 } ? names[0].Trim() : "";
        }
    }
}
