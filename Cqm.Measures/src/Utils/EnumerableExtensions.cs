using System;
using System.Collections.Generic;
using System.Linq;

namespace Cqm.Measures.Utils
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The item with the latest key; the last of equal ones, null for none.
        /// </summary>
        public static T MostRecent<T>(this IEnumerable<T> source, Func<T, DateTime> key) where T : class
            => source.OrderBy(key).LastOrDefault();
    }
}
