using System.Linq;

using Cqm.Models.Qrda;

namespace Cqm.Measures.Utils
{
    /// <summary>
    /// Code tests on recorded events. A value set is named by its OID, which the code carries in
    /// ValueSets; a plain code is matched on Code.
    /// </summary>
    public static class EventExtensions
    {
        /// <summary>
        /// The activity code is in one of the value sets or is one of the codes given.
        /// </summary>
        public static bool HasActivity(this ActivityRef a, params string[] valueSetsOrCodes)
            => Matches(a?.ActivityCode, valueSetsOrCodes);

        public static bool HasActivity(this ActivityRef a, string[] valueSets, string[] codes)
            => a?.ActivityCode != null && (valueSets.Any(a.ActivityCode.ValueSets.Contains) || codes.Contains(a.ActivityCode.Code));

        /// <summary>
        /// The activity code is one of the codes given.
        /// </summary>
        public static bool HasActivityCode(this ActivityRef a, params string[] codes)
            => a?.ActivityCode != null && codes.Contains(a.ActivityCode.Code);

        /// <summary>
        /// The activity was not done, for one of the reasons given.
        /// </summary>
        public static bool HasNegationReason(this ResultActivityRef a, params string[] valueSetsOrCodes)
            => a != null && a.Negation && Matches(a.NegationReason?.ReasonCode, valueSetsOrCodes);

        public static bool HasNegationReason(this OrderActivityRef a, params string[] valueSetsOrCodes)
            => a != null && a.Negation && Matches(a.NegationReason?.ReasonCode, valueSetsOrCodes);

        /// <summary>
        /// The activity carries one of the reasons given, done or not.
        /// </summary>
        public static bool HasReason(this ResultActivityRef a, params string[] valueSetsOrCodes)
            => Matches(a?.NegationReason?.ReasonCode, valueSetsOrCodes);

        /// <summary>
        /// The coded result is one of those given; false for no activity or no coded result.
        /// </summary>
        public static bool HasResultCode(this ResultActivityRef a, params string[] valueSetsOrCodes)
            => Matches(a?.Result?.Code, valueSetsOrCodes);

        private static bool Matches(CodeSetRef code, string[] valueSetsOrCodes)
            => code != null && valueSetsOrCodes.Any(v => v == code.Code || (code.ValueSets != null && code.ValueSets.Contains(v)));
    }
}
