/*
 * Returns the unit for a measurement type id; the result is nullable.
 */
namespace Extractor.Core.Services;

public interface IMeasurementTypeService
{
	string? GetMeasurementTypeUnit(string typeId);
}
