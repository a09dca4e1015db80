/*
 * Text searches of providers and order dialogs over a given connection, each returning a list.
 */
using Extractor.Core.Domain;

namespace Extractor.Core.Services;

public interface IRpmsSearchService
{
    Task<List<Provider>> SearchProviders(IConnectionParameters parameters, string search);
    Task<List<OrderDialog>> SearchOrderDialog(IConnectionParameters parameters, string search);
}
