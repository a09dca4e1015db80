/*
 * An optional effective time range and a free-text comment, both unset by default.
 */
namespace Cqm.Models.Qrda
{
    public class EventRef
    {

        public DateRangeRef EffectiveTime { get; set; }
        public string Comment { get; set; }
    }
}
