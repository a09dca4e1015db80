using Cqm.Models.Qrda;

namespace Cqm.Measures.Utils
{
    public static class LengthOfStayExtensions
    {
        /// <summary>
        /// The stay's length in days (calendar dates from start to end, as CQL LengthInDays) compared
        /// with days: Low, at most days ("120 or less"); High, at least days; inclusive lets the
        /// length equal days. A stay with no end has no length and passes no test.
        /// </summary>
        public static bool LengthOfStay(this EventRef stay, int days, TemporalBound bound = TemporalBound.Low, bool inclusive = false)
        {
            if (stay?.EffectiveTime?.High == null)
            {
                return false;
            }
            int length = (stay.EffectiveTime.High.Value.Date - stay.EffectiveTime.Low.Date).Days;
            if (bound == TemporalBound.Low)
            {
                return inclusive ? length <= days : length < days;
            }
            return inclusive ? length >= days : length > days;
        }
    }
}
