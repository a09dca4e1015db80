using Cqm.Models.Qrda;

namespace Cqm.Measures.Utils
{
    public static class OverlapsAfterExtensions
    {
        /// <summary>
        /// a overlaps b and ends after b ends (QDM "overlaps after"); an open end is after any end.
        /// </summary>
        public static bool OverlapsAfter(this EventRef a, EventRef b)
            => a.Overlaps(b) && (a.EffectiveTime.High ?? DateTime.MaxValue) > (b.EffectiveTime.High ?? DateTime.MaxValue);
    }
}
