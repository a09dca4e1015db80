/*
 * Counts and timing for one extraction batch within a tenant. The elapsed extraction time is
 * stored as ticks and exposed as a TimeSpan computed from them.
 */
namespace Extractor.Core.Models;

public class Batch
{
    public Batch()
    {
        Id = string.Empty;
        TenantId = string.Empty;
        Reason = string.Empty;
        CMSProgram = string.Empty;
    }

    public string Id { get; set; }
    public string TenantId { get; set; }
    public BatchStatus Status { get; set; }
    public long TotalJobs { get; set; }
    public long ExtractedJobs { get; set; }
    public long ExtractionFailedJobs { get; set; }
    public long SkippedJobs { get; set; }
    public DateTime ScheduledOn { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public long ExtractionTicks { get; set; }
    /// <summary>
    /// Computed on each read, so updating ExtractionTicks is enough to change it.
    /// </summary>
    public TimeSpan ExtractionTime => TimeSpan.FromTicks(ExtractionTicks);
    public bool Transmitted { get; set; }
    public string Reason { get; set; }
    public bool Anonymize { get; set; }
    public string CMSProgram { get; set; }
}
