/*
 * Holds the SNOMED CT code constant for a standard electrocardiogram.
 */
namespace Extractor.Core.Domain;

public static class SnomedCodes
{
    public const string StandardElectroCardiogram = "164847006";
}
