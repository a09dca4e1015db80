/*
 * Carries one insurance coverage entry whose eligibility bounds are kept as strings and parsed on
 * demand into nullable dates.
 */
using System.Text.Json;
using FluentDateTime;

namespace Extractor.Core.Domain;

public class InsuranceSummaryModel
{
    public string Id { get; set; }
    public string InsuranceId { get; set; }
    public string InsurerType { get; set; }
    public string EligibilityBegin { get; set; }
    public string EligibilityEnd { get; set; }

    public DateTime? Start()
    {
        // Null or empty text maps to null. Any other text goes to DateTime.Parse, which uses the
        // current culture and throws FormatException on unparseable input.
        return string.IsNullOrEmpty(EligibilityBegin) ? null : DateTime.Parse(EligibilityBegin);
    }

    public DateTime? End()
    {
        return string.IsNullOrEmpty(EligibilityEnd) ? null : DateTime.Parse(EligibilityEnd);
    }
}
