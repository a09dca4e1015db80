/*
 * Holds the extraction schedule, created with the TimeRange defaults of a midnight start and 23
 * hours.
 */
namespace Extractor.Core.Models;

public class Settings
{
    public Settings()
    {
        ExtractionSchedule = new TimeRange();
    }

    public TimeRange ExtractionSchedule { get; set; }
}
