/*
 * Maps a lab unit input to a unit string and lists every known unit pair.
 */
namespace Extractor.Core.Services;

public interface ILabUnitService
{
    string GetLabUnit(string input);
    List<(string UnitDecimal, string UnitString)> GetAllLabUnits();
}
