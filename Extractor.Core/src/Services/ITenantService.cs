/*
 * Manages tenants and their providers; paged provider reads use skip and take and return the full
 * count through an out parameter, and tenant updates report errors as a string.
 */
using Extractor.Core.Models;

namespace Extractor.Core.Services;

public interface ITenantService
{
	IEnumerable<Tenant> GetTenants();
    Tenant GetTenant(string id);
	IEnumerable<TenantProvider> GetTenantProviders(string tenantId, int skip, int take, out int total);
	int GetTenantProviderCount(string tenantId);
    bool AddTenantProvider(TenantProvider provider);
    bool DeleteTenantProvider(TenantProvider provider);
	bool UpdateTenant(Tenant tenant, out string error);
    void DeleteTenant(string id);
}
