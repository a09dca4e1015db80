using System;
using System.Collections.Generic;
using System.Globalization;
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

        /// <summary>
        /// The text as a number, read with the invariant culture; 0 for none or unreadable text.
        /// </summary>
        public static double ToDouble(this string value)
            => double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;

        /// <summary>
        /// low &lt;= value &lt;= high.
        /// </summary>
        public static bool Between(this int value, int low, int high)
            => low <= value && value <= high;

        /// <summary>
        /// value lies between low and high, each end in or out as given.
        /// </summary>
        public static bool Between(this double value, double low, double high, bool lowInclusive = true, bool highInclusive = true)
            => (lowInclusive ? value >= low : value > low) && (highInclusive ? value <= high : value < high);
    }
}
