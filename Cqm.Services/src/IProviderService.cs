/*
 * Declares asynchronous adding and searching of ProviderRoot records, each within a named
 * database.
 */
namespace Cqm.Services;

public interface IProviderService
{
    Task AddProviderAsync(string database, Cqm.Models.Core.ProviderRoot providerRoot);
    Task<List<Cqm.Models.Core.ProviderRoot>> SearchProvidersAsync(string database, string search);
}
