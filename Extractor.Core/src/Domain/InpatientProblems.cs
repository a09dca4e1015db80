/*
 * Problem recorded against an inpatient visit. Its interval starts at the visit's Low and stays
 * open (High is null) while the status is active; otherwise it ends at the visit's High.
 * ProblemCodes gathers whichever SNOMED and diagnosis codes are non-empty.
 */
namespace Extractor.Core.Domain;

public class InpatientProblems : Entity<string>, IProblem, IHealthEvent,IVisitEntity
{
    public const string InActive = "I";
    public Visit Visit { get; set; }
    public string VisitId { get; set; }
    public string Problem { get; set; }
    public string SnomedConceptCode { get; set; }
    public string DiagnosisCode { get; set; }

    public string LateralityAttributeQualifier { get; set; }

    public string LateralitySnomedCode
    {
        get
        {
            if (string.IsNullOrEmpty(LateralityAttributeQualifier))
                return string.Empty;

            var locationComponents = LateralityAttributeQualifier.Split("|");


            // Only a value with exactly two pipe-separated parts yields a code: "A|123" gives
            // "123", while "123" or "A|B|C" give empty.
            return locationComponents.Length != 2 ? string.Empty : locationComponents[1];
        }
    }

    public string PresentOnAdmission { get; set; }

    /// <summary>
    /// Low, and High for an inactive problem, dereference Visit, so Visit must be set before either
    /// is read.
    /// </summary>
    public DateTime Low => Visit.Low;
    public DateTime? High => IsActive() ? null : Visit.High;

    public string FileNumber => "9000011.15";

    public List<string> ProblemCodes
    {
        get
        {
            var problems = new List<string>();
            if (!string.IsNullOrEmpty(SnomedConceptCode))
                problems.Add(SnomedConceptCode);
            if (!string.IsNullOrEmpty(DiagnosisCode))
                problems.Add(DiagnosisCode.TrimEnd('.'));
            return problems;
        }
    }

    public Codes SeverityCodes { get; set; }
    public string StatusCode { get; set; }

    private bool IsActive()
    {
        // Any status other than "I" counts as active, including null or empty.
        return string.IsNullOrEmpty(StatusCode) || StatusCode != "I";
    }

    public override string ToString()
    {
        return $"SnomedConceptCode: {SnomedConceptCode} - DiagnosisCode: {DiagnosisCode}";
    }
}
