using System.Collections.Generic;
using System.Linq;

namespace Cqm.Measures.Utils
{
    public static class ContainsAnyExtensions
    {
        /// <summary>
        /// The list holds at least one of the values; false for no list.
        /// </summary>
        public static bool ContainsAny<T>(this IEnumerable<T> source, params T[] values)
            => source != null && values.Any(source.Contains);
    }
}
