/*
 * Unit-dose medication order with start, stop and order dates and an RxNorm code. Its event time
 * is the order date alone; start and stop dates do not affect Low or High.
 */
using System;

namespace Extractor.Core.Domain
{
    public class UnitDose : Entity<string>, IHealthEvent
    {
        public DateTime StartDate { get; set; }
        public DateTime StopDate { get; set; }
        public DateTime OrderDate { get; set; }
        public string RxNorm { get; set; }

        public DateTime Low => OrderDate;

        public DateTime? High => Low;

        public string FileNumber => "55";

        public override string ToString()
        {
            return $"Start: {StartDate}, Stop: {StopDate}, Order; {OrderDate}, RxNorm: {RxNorm}";
        }
    }
}
