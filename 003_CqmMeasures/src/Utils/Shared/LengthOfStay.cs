using System;

using Cqm.Models.Qrda;

namespace Cqm.Measures.Utils
{
    public static class LengthOfStayExtensions
    {
        /// <summary>
        /// The stay's length in days, start date to end date (an open stay has not ended and is
        /// longer than any bound): Low keeps the stays under days, High those over it; inclusive
        /// takes days itself in.
        /// </summary>
        public static bool LengthOfStay(this EventRef e, int days, TemporalBound bound, bool inclusive = false)
        {
            int length = ((e.EffectiveTime.High ?? DateTime.MaxValue).Date - e.EffectiveTime.Low.Date).Days;
            if (bound == TemporalBound.Low)
            {
                return inclusive ? length <= days : length < days;
            }
            return inclusive ? length >= days : length > days;
        }
    }
}
