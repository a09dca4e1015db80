/*
 * Labor and delivery record tied to a visit, holding SNOMED codes and times for established and
 * induced labor plus a list of newborns. Entries flagged EnteredInError are invalid.
 */
using System;
using System.Collections.Generic;

namespace Extractor.Core.Domain
{
    /// <summary>
    ///     VDelivery
    /// </summary>
    public class VDelivery : Entity<string>, IHealthEvent, IVisitEntity
    {
        public VDelivery()
        {
            Newborns = new List<VDeliveryNewborn>();
            VisitId = string.Empty;
            LaborEstablishedSnomed = string.Empty;
            LaborInductionSnomed = string.Empty;
        }

        public override bool IsValid()
        {
            return !EnteredInError;
        }

        public bool EnteredInError { get; set; }
        public Visit Visit { get; set; } //Navigation property to link visit
        public string VisitId { get; set; } //Foreign key

        public string LaborEstablishedSnomed { get; set; }
        public string LaborInductionSnomed { get; set; }

        public DateTime? LaborEstablishedDateTime { get; set; }
        public DateTime? LaborInductionDateTime { get; set; }

        public DateTime EnteredDateTime { get; set; }
        public Provider Provider { get; set; }

        public override string ToString()
        {
            return $"{nameof(LaborEstablishedSnomed)}: {LaborEstablishedSnomed}," +
                   $"{nameof(LaborInductionSnomed)}: {LaborInductionSnomed}, " +
                   $"{nameof(LaborEstablishedDateTime)}: {LaborEstablishedDateTime}";
        }

        public List<VDeliveryNewborn> Newborns { get; set; }

        /// <summary>
        /// Prefers the induction time, then the established-labor time, then the visit date; with
        /// only the established time set, that time is used. Visit must be set whenever both times
        /// are null.
        /// </summary>
        public DateTime Low => LaborInductionDateTime ?? LaborEstablishedDateTime ?? Visit.VisitDate;
        /// <summary>
        /// Always reads Visit, so Visit must be assigned before High is read. If there is no
        /// check-out date, High falls back to Low.
        /// </summary>
        public DateTime? High => Visit.CheckOutDate ?? Low;
        public string FileNumber => "9000010.64";
    }
}
