/*
 * Processes one tenant batch, returning a success flag and message, and completes a tenant's year
 * range.
 */
using Extractor.Core.Models;

namespace Extractor.Core.Services;

public interface ITransmissionService
{
    Task Complete(Tenant tenant, int startYear, int endYear);
    Task<(bool success, string message)> Process(Tenant tenant, Batch batch);
}
