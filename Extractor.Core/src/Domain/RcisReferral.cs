/*
 * Referral record whose span runs from its creation date to its closing date.
 */
using System;

namespace Extractor.Core.Domain
{
    public class RcisReferral : Entity<string>, IHealthEvent
    {
        public const string ClosedCompleted = "C1";

        public RcisReferral()
        {
            StatusOfReferral = string.Empty;
            ClinicalTermSnomed = string.Empty;
            ReferralSnomed = string.Empty;
        }

        public DateTime DateCreated { get; set; }
        public DateTime DateClosed { get; set; }
        public DateTime DateReviewed { get; set; }
        public string StatusOfReferral { get; set; }
        public string ClinicalTermSnomed { get; set; }
        public string ReferralSnomed { get; set; }

        public Provider Provider { get; set; }

        /// <summary>
        /// Exact, case-sensitive match with "C1". The constructor's empty default avoids a throw on
        /// a new object, but a null assigned later would throw.
        /// </summary>
        public bool IsComplete()
        {
            return StatusOfReferral.Equals(ClosedCompleted);
        }

        public DateTime Low => DateCreated;
        /// <summary>
        /// Never null: an unset DateClosed yields DateTime.MinValue.
        /// </summary>
        public DateTime? High => DateClosed;
        public string FileNumber => "90001";
    }
}
