/*
 * Resolves a value set's display name from its document Id in a fixed RavenDB reference database.
 * Each result is cached in memory, keyed by the raw Id.
 */
using System.Linq;
using Cqm.Models.Vsac;
using Raven.Client.Documents;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Cqm.Services
{
    public class RavenDBValueSetService : IValueSetService
    {
        private readonly ILogger<RavenDBCodeSetService> logger;
        private readonly IDocumentStore store;
        private readonly IMemoryCache cache;

        private const string ReferenceDB = "ecqm.reference.2025";

        public RavenDBValueSetService(ILogger<RavenDBCodeSetService> logger, IDocumentStore store, IMemoryCache cache)
        {
            this.logger = logger;
            this.store = store;
            this.cache = cache;
        }

        public string GetValueSetName(string code)
        {
            // The cache key is the bare Id with no prefix, so it shares its key space with any
            // other entries in the same IMemoryCache.
            if (cache.TryGetValue(code, out string cachedEntry) == true) return cachedEntry;

            using (var session = store.OpenSession(ReferenceDB))
            {
                // Only the Name is projected, so a missing value set yields null, and that null is
                // cached as well.
                var name = session.Query<ValueSetRootRef>().Where(x => x.Id == code).Select(x => x.Name).FirstOrDefault();
                cache.Set(code, name);
                return name;
            }
        }
    }
}
