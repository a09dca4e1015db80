/*
 * Reads and writes provider documents in a RavenDB database chosen by name on each call. Every
 * method opens its own short-lived session from the shared document store and disposes it before
 * returning.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Raven.Client.Documents;
using Raven.Client.Documents.Indexes;
using System.Linq;
using Raven.Client.Documents.Linq;
using Raven.Client.Documents.Session;
using Microsoft.Extensions.Caching.Memory;
using Cqm.Models.Core;

namespace Cqm.Services
{
    public class ProviderService : IProviderService
    {
        private readonly IDocumentStore store;

        public ProviderService(IDocumentStore store)
        {
            this.store = store;
        }

        public async Task<List<ProviderRoot>> SearchProvidersAsync(string database, string search) 
        {
            using (IAsyncDocumentSession session = store.OpenAsyncSession(database))
            {
                // Prefix match on either Name or document Id, returning at most 1024 providers.
                // The search is case as the query engine applies it.
                return await session.Query<ProviderRoot>().Take(1024).Where(p => p.Name.StartsWith(search) || p.Id.StartsWith(search)).ToListAsync();
            }   
        }

        public async Task AddProviderAsync(string database, ProviderRoot providerRoot) 
        {
            using (IAsyncDocumentSession session = store.OpenAsyncSession(database))
            {
                await session.StoreAsync(providerRoot);
                // StoreAsync only tracks the document in the session, and nothing is persisted
                // until SaveChangesAsync runs before the session is disposed.
                await session.SaveChangesAsync();
            }
        }
    }
}
