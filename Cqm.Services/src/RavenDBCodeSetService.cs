/*
 * Looks up single codes in a fixed RavenDB reference database and keeps the results in an
 * in-memory cache. The cache key combines the code with its optional code system. The batch
 * overload simply repeats the single lookup for each code, so both overloads share one cache.
 */
using System;
using System.Linq;
using Cqm.Models.Vsac;
using Raven.Client.Documents;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Cqm.Services
{
    public class RavenDBCodeSetService : ICodeSetService
    {
        private readonly ILogger<RavenDBCodeSetService> logger;
        private readonly IDocumentStore store;
        private readonly IMemoryCache cache;

        /// <summary>
        /// Every lookup reads this one database, whichever database the store defaults to.
        /// </summary>
        private const string ReferenceDB = "ecqm.reference.2025";

public RavenDBCodeSetService(ILogger<RavenDBCodeSetService> logger, IDocumentStore store, IMemoryCache cache)
        {
            this.logger = logger;
            this.store = store;
            this.cache = cache;
        }
        

        /// <summary>
        /// At most one code system is accepted. An empty params array leaves codeSystem null, which
        /// matches only documents whose CodeSystem is null and caches the result under the bare
        /// code.
        /// </summary>
        public CodeRootRef GetCodeSetByCode(string code, params string[] codeSystems)
        {
            // Only an explicitly passed null array reaches this check, since omitting the argument
            // yields an empty array.
            if (codeSystems == null)
                throw new ArgumentNullException("codeSystems cannot be null");

            if (codeSystems.Length > 1)
                throw new ArgumentException("codeSystems provide single code system");

            var codeSystem = codeSystems.FirstOrDefault();

            if (GetCachedValue(code, codeSystem, out CodeRootRef cachedEntry))
                return cachedEntry;

            logger?.LogInformation("loading code:"+code + " codeSystem:"+codeSystem);

            using (var session = store.OpenSession(ReferenceDB))
            {
                // A miss returns null, which is still handed to the cache. Because GetCachedValue
                // counts null as absent, unknown codes hit the database on every call.
                var result = session.Query<CodeRootRef>().FirstOrDefault(c => c.Code == code && c.CodeSystem == codeSystem);
                
                PutCachedValue(code, codeSystem, result);

                return result;
            }
        }

        /// <summary>
        /// Batch form: each code is looked up as in the single-code form, through the same cache.
        /// </summary>
        public IEnumerable<CodeRootRef> GetCodeSetByCode(IEnumerable<string> codes, params string[] codeSystems)
        {
            // ToList runs all lookups immediately, in input order, with null for codes that are
            // not found.
            return codes.Select(code => GetCodeSetByCode(code, codeSystems)).ToList();
        }

        private bool GetCachedValue(string code, string codeSystem, out CodeRootRef cachedEntry)
        {
            // For example, code "123" in system "X" gives the key "123||X", while "123" with no
            // system gives "123".
            var key = (codeSystem == null) ? code : code + "||" + codeSystem;
            cache.TryGetValue(key, out cachedEntry);
            return cachedEntry != null;
        }

        private void PutCachedValue(string code, string codeSystem, CodeRootRef entry)
        {
            try
            {
                // Exceptions from building the key or writing the cache are swallowed, so a failed
                // cache write still returns the queried result.
                var key = (codeSystem == null) ? code : code + "||" + codeSystem;
                cache.Set(key, entry);
            }
            catch(Exception)
            {
                // setting cache must not fail
            }
        }
    }
}
