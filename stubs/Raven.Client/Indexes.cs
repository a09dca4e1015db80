// Stand-in for the Raven.Client index definitions (not served by the package registry): an index
// carries its name and map so that it can be described; the in-memory store queries documents directly.
using System.Collections;
using System.Linq.Expressions;

namespace Raven.Client.Documents.Indexes
{
    public class IndexDefinition
    {
        public string Name { get; set; }
        public HashSet<string> Maps { get; set; } = new();
    }

    public abstract class AbstractIndexCreationTask
    {
        /// <summary>
        /// The class name with "_" read as "/", e.g. "Codes_ByCode" gives "Codes/ByCode".
        /// </summary>
        public virtual string IndexName => GetType().Name.Replace('_', '/');

        public abstract IndexDefinition CreateIndexDefinition();
    }

    public class AbstractIndexCreationTask<TDocument> : AbstractIndexCreationTask
    {
        protected Expression<Func<IEnumerable<TDocument>, IEnumerable>> Map { get; set; }

        public override IndexDefinition CreateIndexDefinition()
        {
            return new IndexDefinition { Name = IndexName, Maps = { Map?.ToString() } };
        }
    }
}
