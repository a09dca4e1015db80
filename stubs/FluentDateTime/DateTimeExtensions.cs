// Stand-in for the FluentDateTime package (not served by the package registry): the date
// extension methods that the Extractor calls. Each keeps the value's DateTimeKind.
namespace FluentDateTime
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The same day at 00:00:00.000.
        /// </summary>
        public static DateTime BeginningOfDay(this DateTime date) => new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, 0, date.Kind);

        /// <summary>
        /// The same day at 23:59:59.999.
        /// </summary>
        public static DateTime EndOfDay(this DateTime date) => new DateTime(date.Year, date.Month, date.Day, 23, 59, 59, 999, date.Kind);

        /// <summary>
        /// The same time one day earlier.
        /// </summary>
        public static DateTime PreviousDay(this DateTime date) => date.AddDays(-1);
    }
}
