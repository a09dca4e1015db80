/*
 * Job outcome states and reporting programs; Display names relabel two job states, with Skipped
 * shown as Ineligible.
 */
using System.ComponentModel.DataAnnotations;


namespace Extractor.Core.Models;

public enum JobStatus
{
    Scheduled,

    Extracted,

    [Display(Name = "Extraction Failed")]
    ExtractionFailed,

    [Display(Name = "Ineligible")]
    Skipped
}

public enum ReportingProgram
{
    ECQM,
    UDSPlus
}
