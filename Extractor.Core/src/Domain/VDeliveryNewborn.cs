/*
 * One newborn within a delivery, holding the delivery time and EgaAtDelivery text with their
 * SNOMED and LOINC codes. The event is a point at DateTimeDelivery.
 */
using System;

namespace Extractor.Core.Domain
{
    /// <summary>
    ///     VDeliveryNewborn
    /// </summary>
    public class VDeliveryNewborn : Entity<string>, IHealthEvent
    {
        public VDeliveryNewborn()
        {
            EgaAtDelivery = string.Empty;
        }

        public DateTime DateTimeDelivery { get; set; }
        public virtual string DateTimeDeliverySnomed { get; set; }
        public string EgaAtDelivery { get; set; }
        public virtual string EgaAtDeliverySnomed { get; set; }
        public string DateTimeDeliveryLoinc { get; set; }
        public string EgaAtDeliveryLoinc { get; set; }

        public DateTime Low => DateTimeDelivery;
        public DateTime? High => Low;
        public string FileNumber => "9000010.6411";
    }
}
