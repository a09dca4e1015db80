/*
 * Contract for a problem or diagnosis event: SNOMED and diagnosis codes, laterality, severity
 * codes, a validity check and a problem code list.
 */
using System.Collections.Generic;
using Cqm.Models;

namespace Extractor.Core.Domain;

public interface IProblem : IHealthEvent
{
    string SnomedConceptCode { get; set; }
    string DiagnosisCode { get; set; }
    string LateralityAttributeQualifier { get; set; }
    string LateralitySnomedCode { get; }
    bool IsValid();
    List<string> ProblemCodes { get; }
    Codes SeverityCodes { get; set; }
}
