using System.Collections.Generic;
using System.Linq;

using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.Utils
{
    /// <summary>
    /// Helpers of the EP measures CMS131 to CMS155.
    /// </summary>
    public static class EPQueriesCMS131To155
    {
        /// <summary>
        /// a overlaps b and starts before b starts (QDM "overlaps before").
        /// </summary>
        public static bool OverlapsBefore(this EventRef a, EventRef b)
            => a.EffectiveTime.Low < b.EffectiveTime.Low && a.Overlaps(b);

        /// <summary>
        /// The patient's performed encounters of the value sets or codes given that lie within the period.
        /// </summary>
        public static IEnumerable<EncounterRef> EncountersDuring(this PatientRoot patient, EventRef period, params string[] valueSetsOrCodes)
            => patient.EncountersPerformed.Where(enc => enc.During(period) && enc.HasActivity(valueSetsOrCodes));
    }
}
