/*
 * Record of one extraction job for a single patient within a batch, holding status, timing,
 * failure reason and stack trace, with elapsed time kept as ticks.
 */
namespace Extractor.Core.Models;

public class Job
{
    public Job()
    {
        Id = string.Empty;
        BatchId = string.Empty;
        PatientName = string.Empty;
        TenantId = string.Empty;
        Reason = string.Empty;
        StackTrace = string.Empty;
    }

    public string Id { get; set; }

    public string BatchId { get; set; }

    public JobStatus Status { get; set; }

    public DateTime Start { get; set; }

    public DateTime End { get; set; }

    public long PatientIEN { get; set; }

    public string PatientName { get; set; }

    public string TenantId { get; set; }

    public string Reason { get; set; }

    public string StackTrace { get; set; }

    public long ExtractionTicks { get; set; }

    /// <summary>
    /// Derived from ExtractionTicks on each read; 10,000,000 ticks make one second.
    /// </summary>
    public TimeSpan ExtractionTime => TimeSpan.FromTicks(ExtractionTicks);

    public DateTime ScheduledOn { get; set; }

    /// <summary>
    /// Null until set, unlike End, which defaults to DateTime.MinValue.
    /// </summary>
    public DateTime? ExtractedOn { get; set; }
    public bool Anonymize { get; set; }
}
