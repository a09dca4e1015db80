using System.Text;

namespace Extractor.Core.Domain;

public class Name
{
    public Name(string fullName)
    {
        FirstName = string.Empty;
        LastName = string.Empty;
        ToNameComponents(fullName);
    }

    public Name()
    {
        FirstName = string.Empty;
        LastName = string.Empty;
    }

    public string FirstName { get; set; }
    public string LastName { get; set; }

    /// <summary>
    /// Builds "Last,First"; with only one part present, trimming removes the stray comma or space.
    /// </summary>
    public string ToFullName()
    {
        var fullNameBuilder = new StringBuilder();
        if (!string.IsNullOrEmpty(LastName))
            fullNameBuilder = fullNameBuilder.Append(LastName).Append(",");

        if (!string.IsNullOrEmpty(FirstName)) fullNameBuilder = fullNameBuilder.Append(FirstName).Append(" ");
        return fullNameBuilder.ToString().Trim(' ', ',');
    }

    /// <summary>
    /// Splits only at the first comma, so "A,B,C" gives last "A" and first "B,C". Parts are not
    /// trimmed, and null leaves both names empty.
    /// </summary>
    private void ToNameComponents(string fulName)
    {
        if (fulName == null) return;

        var components = fulName.Split(new[] { ',' }, 2);
        if (components.Length > 0)
        {
            LastName = components[0];
            if (components.Length > 1) FirstName = components[1];
        }
        else
        {
            LastName = fulName;
        }
    }
}
