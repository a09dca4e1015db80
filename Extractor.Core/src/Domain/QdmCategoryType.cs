/*
 * QDM data element category names, kept as const strings so they can serve as switch cases and
 * attribute arguments.
 */
namespace Extractor.Core.Domain;

public static class QdmCategoryType
{
    public const string Attribute = "Attribute";
    public const string Assessment = "Assessment";
    public const string Communication = "Communication";
    /// <summary>
    /// The member is named Problem, but the stored text is the full label with slashes, so
    /// comparisons must use the value, not the name.
    /// </summary>
    public const string Problem = "Condition/Diagnosis/Problem";
    public const string Device = "Device";
    public const string DiagnosticStudy = "Diagnostic Study";
    public const string Encounter = "Encounter";
    public const string Symptom = "Symptom";
    public const string Immunization = "Immunization";
    public const string IndividualCharacteristic = "Individual Characteristic";
    public const string Intervention = "Intervention";
    public const string LaboratoryTest = "Laboratory Test";
    public const string Medication = "Medication";
    public const string PhysicalExam = "Physical Exam";
    public const string Procedure = "Procedure";
    public const string Substance = "Substance";
    /// <summary>
    /// The value contains a slash, unlike the member name.
    /// </summary>
    public const string AllergyIntolerance = "Allergy/Intolerance";
    public const string AdverseEvent = "Adverse Event";
    public const string General = "General";
    public const string TransferOfCare = "Transfer of Care";
}
