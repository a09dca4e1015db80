using System;
using System.Collections.Generic;
using System.Linq;

using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.Utils
{
    /// <summary>
    /// Timing and stay helpers of the hospital (EH) measures.
    /// </summary>
    public static class HospitalExtensions
    {
        /// <summary>
        /// a starts at the instant b ends ("starts concurrent with end of"); nothing starts at an
        /// open end.
        /// </summary>
        public static bool ConcurrentWithEnd(this EventRef a, EventRef b)
            => b.EffectiveTime.High.HasValue && a.EffectiveTime.Low == b.EffectiveTime.High.Value;

        /// <summary>
        /// The instant lies within the event, ends included; a missing instant is during nothing.
        /// </summary>
        public static bool During(this DateTime? a, EventRef b) => a.During(b.EffectiveTime);
    }
}
