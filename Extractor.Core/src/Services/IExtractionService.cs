/*
 * Contract for listing a tenant's patients in a date range and building one patient's Cat1 root
 * for a measure target.
 */
using Cqm.Models.Onc;
using Cqm.Models.Qrda;
using Extractor.Core.Models;

namespace Extractor.Core.Services;

public interface IExtractionService
{
    Task<IEnumerable<(long id, string name)>> GetPatientsAsync(Tenant tenant, DateTime startDate, DateTime endDate);
    Task<Cat1RootRef> GenerateCat1Async(Tenant tenant, long patientId, DateTime startDate, DateTime endDate, MeasureTarget measureTarget);
}
