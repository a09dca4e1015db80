/*
 * Reads facility defaults and production-server status over a connection, while default race and
 * ethnicity need no connection.
 */
using Extractor.Core.Domain;
using Cqm.Shared.Models;

namespace Extractor.Core.Services;

public interface IRpmsDefaultsService
{
    Task<Institution> GetFacilityDefaultsAsync(IConnectionParameters paramters);
    Race GetDefaultRace();
    Ethnicity GetDefaultEthnicity();
    Task<bool> GetIsProductionServerAsync(IConnectionParameters parameters);
}
