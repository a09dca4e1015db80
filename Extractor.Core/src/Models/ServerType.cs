/*
 * Server kinds that connection parameters select through their ServerType property.
 */
namespace Extractor.Core.Models;

public enum ServerType
{
    HealthshareEnsemble,
    IRIS
}
