/*
 * Medication event tied to a visit, valid only when it has an RxNorm code. Its time range starts
 * at the event time, or near the visit time when the event time is missing or exactly noon. It
 * ends at the discontinue date, clamped so it never falls before the start.
 */
using System;

namespace Extractor.Core.Domain
{
    public class VMedication : Entity<string>, IHealthEvent, IVisitEntity
    {
        public VMedication()
        {
            VisitId = string.Empty;
        }

        public override bool IsValid()
        {
            return !string.IsNullOrEmpty(RxNorm);
        }

        public Visit Visit { get; set; }
        public string VisitId { get; set; }

        /// <summary>
        /// VA order id
        /// </summary>
        public string OrderId => Prescription == null || string.IsNullOrEmpty(Prescription.PrescriptionOrderId)
            ? NonVaOrderId
            : Prescription.PrescriptionOrderId;

        /// <summary>
        /// non-va order id
        /// </summary>
        public string NonVaOrderId { get; set; }
        public DateTime? EventDateTime { get; set; }
        public string RxNorm { get; set; }
        public string RouteSNOMED => Prescription?.RouteSNOMED;
        public DateTime VisitDateTime { get; set; }
        public DateTime? DiscontinuedDate { get; set; }
        public string EhrOutsideMed { get; set; }
        public Prescription Prescription { get; set; }

        public bool IsOutsideMedication()
        {
            // Any non-empty EhrOutsideMed value counts as an outside medication; its content is
            // not checked.
            return !string.IsNullOrEmpty(EhrOutsideMed);
        }

        public bool IsDiscontinued()
        {
            return DiscontinuedDate.HasValue ;
        }
        /// <summary>
        /// With no event time, Low is the visit time. An event time of exactly 12:00:00 is replaced
        /// by the visit time plus one minute, so a visit at 08:30 with an event at 12:00 gives
        /// 08:31.
        /// </summary>
        public DateTime Low
        {
            get
            {
                if (!EventDateTime.HasValue)
                    return VisitDateTime;
                // they usually come over as midday
                if (EventDateTime.Value.TimeOfDay == new TimeSpan(12, 0, 0))
                    return VisitDateTime.AddMinutes(1);
                return EventDateTime.Value;
            }
        }
        /// <summary>
        /// High is null while not discontinued. A discontinue date earlier than Low is raised to
        /// Low, so Low 08:31 with a discontinue time of 08:00 gives 08:31.
        /// </summary>
        public DateTime? High => DiscontinuedDate == null ? null : DiscontinuedDate < Low ? Low : DiscontinuedDate;

        public string FileNumber => "9000010.14";
    }
}
