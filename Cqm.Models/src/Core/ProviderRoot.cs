/*
 * Holds a provider's name and identifier as plain settable strings.
 */
namespace Cqm.Models.Core
{
    public class ProviderRoot
    {
        public string Name { get; set; }
        public string Id { get; set; }
    }
}
