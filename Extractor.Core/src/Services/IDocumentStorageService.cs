/*
 * Stores extraction output per tenant. Saving Cat3 pull results reports success along with a
 * message, and loading returns them by tenant id. Cat1 documents are saved with their job and a
 * transmitted count.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Extractor.Core.Domain;
using Extractor.Core.Models;
using MoreLinq;
using Task = System.Threading.Tasks.Task;
using Cqm.Shared.Models;
using Cqm.Models.Qrda;

namespace Extractor.Core.Services
{
    public interface IDocumentStorageService
    {
        Task<(bool isSuccess, string message)> SaveCat3PullDataAsync(Tenant tenant, List<Qrda3Result> documents);
        List<Qrda3Result> LoadCat3PullData(string tenantId);
        Task SaveDocumentAsync(Cat1RootRef doc, Tenant tenant, Job job, long transmittedCount);
    }
}
