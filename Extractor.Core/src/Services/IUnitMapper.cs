/*
 * Maps one unit string to another unit string.
 */
namespace Extractor.Core.Services;

public interface IUnitMapper
{
    string Map(string unit);
}
