/*
 * Holds HL7 object identifiers (OIDs) for clinical code systems as string constants, so each
 * system's dotted identifier is written once and referenced by name.
 */
namespace Extractor.Core.Translators;

public static class CodeSystems
{
    public const string SOP = "2.16.840.1.113883.3.221.5";
    public const string SNOMED = "2.16.840.1.113883.6.96";
    public const string LOINC = "2.16.840.1.113883.6.1";
    /// <summary>
    /// Procedure codes of ICD-10, kept apart from ICD10CM below, which is the diagnosis code
    /// system.
    /// </summary>
    public const string ICD10ProcedureSystem = "2.16.840.1.113883.6.4";
    public const string RXNORM = "2.16.840.1.113883.6.88";
    public const string CVX = "2.16.840.1.113883.12.292";
    public const string ICD9CM = "2.16.840.1.113883.6.103";
    public const string ICD10CM = "2.16.840.1.113883.6.90";
    public const string CPT = "2.16.840.1.113883.6.12";
    public const string HCPCS = "2.16.840.1.113883.6.285";
    public const string CDT = "2.16.840.1.113883.6.13";
    public const string HSLOC = "2.16.840.1.113883.6.259";
}
