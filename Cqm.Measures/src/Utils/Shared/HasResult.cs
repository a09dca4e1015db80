using Cqm.Models.Qrda;

namespace Cqm.Measures.Utils
{
    public static class HasResultExtensions
    {
        /// <summary>
        /// The coded result is in one of the value sets or codes given; false for no activity or
        /// no coded result.
        /// </summary>
        public static bool HasResult(this ResultActivityRef activity, params string[] valueSetsOrCodes)
            => activity.HasResultCode(valueSetsOrCodes);
    }
}
