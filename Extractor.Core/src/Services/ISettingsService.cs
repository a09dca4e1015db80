/*
 * Reads and replaces the extraction schedule, which is held as a time range.
 */
using Extractor.Core.Models;

namespace Extractor.Core.Services;

public interface ISettingsService
{
	TimeRange GetExtractionSchedule();

	void UpdateExtractionSchedule(TimeRange timeRange);
}
