/*
 * Captures an acute event record with EKG, PCI and fibrinolytic therapy timestamps, linked to a
 * visit and holding a list of findings. Each Is check only tests whether its timestamp is present,
 * so its result depends on which nullable dates are set. Records flagged EnteredInError fail
 * IsValid. Low and High both equal EventDateTime, making the record a point event.
 */
using System;
using System.Collections.Generic;

namespace Extractor.Core.Domain
{
    /// <summary>
    ///     Measure VAmi.cs
    /// </summary>
    public class VAmi : Entity<string>, IHealthEvent, IVisitEntity
    {
        public VAmi()
        {
            // Findings and VisitId start non-null; Visit and Provider stay null until assigned.
            Findings = new List<VAmiFinding>();
            VisitId = string.Empty;
        }

        public override bool IsValid()
        {
            return !EnteredInError;
        }

        public DateTime EventDateTime { get; set; }
        public DateTime? EKGDoneDate { get; set; }

        public DateTime? DateTimePciInitiated { get; set; }
        public DateTime? FibrinolyticTherapyInitiated { get; set; }
        public DateTime? FibrinolyticTherapyEntered { get; set; }

        public bool EnteredInError { get; set; }

        public List<VAmiFinding> Findings { get; set; }

        public DateTime Low => EventDateTime;
        public Provider Provider { get; set; }
        public DateTime? High => Low;
        public string FileNumber => "9000010.62";

        public override string ToString()
        {
            return $"{nameof(EKGDoneDate)}: {EKGDoneDate}," +
                   $"{nameof(FibrinolyticTherapyInitiated)}: {FibrinolyticTherapyInitiated}, " +
                   $"{nameof(FibrinolyticTherapyEntered)}: {FibrinolyticTherapyEntered}," +
                   $"{nameof(EventDateTime)}: {EventDateTime}, " +
                   $"{nameof(EnteredInError)}: {EnteredInError}";
        }

        public bool IsFibrinolytic()
        {
            // Either fibrinolytic timestamp is enough; for example, when only
            // FibrinolyticTherapyEntered is set, the result is still true.
            return FibrinolyticTherapyInitiated.HasValue || FibrinolyticTherapyEntered.HasValue;
        }

        public bool IsPci()
        {
            return DateTimePciInitiated.HasValue;
        }

        public bool IsEkg()
        {
            return EKGDoneDate.HasValue;
        }

        public Visit Visit { get; set; } //Navigation property to link visit
        public string VisitId { get; set; } //Foreign key
    }
}
