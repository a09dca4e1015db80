/*
 * Gets and sets the current tenant identifier as a plain string.
 */
namespace Extractor.Core.Services;

public interface ITenantProvider
{
	string GetTenant();

	void SetTenant(string tenant);
}
