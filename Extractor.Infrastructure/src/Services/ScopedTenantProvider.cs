using Extractor.Core.Services;

namespace Extractor.Infrastructure.Services;

/// <summary>
/// Holds the current tenant id for one scope; empty until SetTenant is called.
/// </summary>
public class ScopedTenantProvider : ITenantProvider
{
    private string tenant = string.Empty;

    public string GetTenant() => tenant;

    public void SetTenant(string tenant) => this.tenant = tenant;
}
