/*
 * An order activity that may be negated with a reason. ToString appends the reason only when
 * Negation is true, so a reason set on an order that isn't negated is not printed.
 */
namespace Cqm.Models.Qrda
{
    public class OrderActivityRef : ActivityRef
    {
        public bool Negation { get; set; }
        public ReasonRef NegationReason { get; set; }

        public override string ToString()
        {
            if (Negation)
            {
                return $"{base.ToString()}, Negation:{NegationReason}";
            }
            return base.ToString();
        }
    }
}
