// Stand-in for the Raven.Client document database client (not served by the package registry):
// an in-memory document store with the members this project calls. Documents are kept per
// database name for the life of the store.
using System.Collections.Concurrent;
using Raven.Client.Documents.Session;

namespace Raven.Client.Documents
{
    public interface IDocumentStore : IDisposable
    {
        IDocumentSession OpenSession(string database);
        IAsyncDocumentSession OpenAsyncSession(string database);
    }

    public class DocumentStore : IDocumentStore
    {
        private readonly ConcurrentDictionary<string, DocumentDatabase> databases = new(StringComparer.OrdinalIgnoreCase);

        public IDocumentSession OpenSession(string database) => new DocumentSession(Database(database));

        public IAsyncDocumentSession OpenAsyncSession(string database) => new DocumentSession(Database(database));

        /// <summary>
        /// A database is made on first use of its name, and no Initialize call is needed; the real
        /// client needs Initialize before sessions and throws for a database the server does not
        /// have.
        /// </summary>
        private DocumentDatabase Database(string name) => databases.GetOrAdd(name, _ => new DocumentDatabase());

        /// <summary>
        /// Disposing the store drops every stored document; the real client leaves documents on the
        /// server.
        /// </summary>
        public void Dispose() => databases.Clear();
    }

    /// <summary>
    /// The documents of one database, keyed by id.
    /// </summary>
    internal class DocumentDatabase
    {
        private readonly object gate = new();
        private readonly Dictionary<string, object> documents = new(StringComparer.OrdinalIgnoreCase);
        private long nextId;

        public List<T> All<T>()
        {
            lock (gate) return documents.Values.OfType<T>().ToList();
        }

        /// <summary>
        /// Writes the documents; one without an id gets "{collection}/{number}", set on its Id property.
        /// </summary>
        public void Save(IEnumerable<object> entities)
        {
            lock (gate)
            {
                foreach (var entity in entities)
                {
                    var idProperty = entity.GetType().GetProperty("Id");
                    var id = idProperty?.GetValue(entity) as string;
                    if (string.IsNullOrEmpty(id))
                    {
                        // The id is the type name plus "s/" and one counter shared by all types,
                        // given only at SaveChanges; the real client gives the id at Store, in its
                        // own HiLo form.
                        id = entity.GetType().Name + "s/" + ++nextId;
                        if (idProperty?.CanWrite == true && idProperty.PropertyType == typeof(string)) idProperty.SetValue(entity, id);
                    }
                    documents[id] = entity;
                }
            }
        }
    }

    public static class LinqExtensions
    {
        public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source, CancellationToken token = default)
        {
            return Task.FromResult(source.ToList());
        }
    }
}

namespace Raven.Client.Documents.Linq
{
    public interface IRavenQueryable<T> : IOrderedQueryable<T>
    {
    }

    internal class RavenQueryable<T> : EnumerableQuery<T>, IRavenQueryable<T>
    {
        public RavenQueryable(IEnumerable<T> documents) : base(documents) { }
    }
}

namespace Raven.Client.Documents.Session
{
    using Raven.Client.Documents.Linq;

    public interface IDocumentSession : IDisposable
    {
        IRavenQueryable<T> Query<T>();
        void Store(object entity);
        void SaveChanges();
    }

    public interface IAsyncDocumentSession : IDisposable
    {
        IRavenQueryable<T> Query<T>();
        Task StoreAsync(object entity, CancellationToken token = default);
        Task SaveChangesAsync(CancellationToken token = default);
    }

    /// <summary>
    /// Stored entities are staged until SaveChanges writes them to the database.
    /// </summary>
    internal class DocumentSession : IDocumentSession, IAsyncDocumentSession
    {
        private readonly DocumentDatabase database;
        private readonly List<object> pending = new();

        public DocumentSession(DocumentDatabase database)
        {
            this.database = database;
        }

        public IRavenQueryable<T> Query<T>() => new RavenQueryable<T>(database.All<T>());

        public void Store(object entity) => pending.Add(entity ?? throw new ArgumentNullException(nameof(entity)));

        public Task StoreAsync(object entity, CancellationToken token = default)
        {
            Store(entity);
            return Task.CompletedTask;
        }

        public void SaveChanges()
        {
            database.Save(pending);
            pending.Clear();
        }

        public Task SaveChangesAsync(CancellationToken token = default)
        {
            SaveChanges();
            return Task.CompletedTask;
        }

        public void Dispose() => pending.Clear();
    }
}
