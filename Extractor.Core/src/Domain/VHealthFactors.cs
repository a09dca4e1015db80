/*
 * Health-factor entry for a visit with SNOMED and LOINC lists. Its time comes from the linked
 * Visit's date, so reading Low or High while Visit is unset throws. EventDateTime and
 * EnteredDateTime appear only in ToString.
 */
using System;

namespace Extractor.Core.Domain
{
    /// <summary>
    ///     VHealthFactors
    /// </summary>
    public class VHealthFactors : Entity<string>, IHealthEvent, IVisitEntity
    {
        public VHealthFactors()
        {
            Loincs = new Codes();
            Snomeds = new Codes();
            VisitId = string.Empty;
        }

        public DateTime? EventDateTime { get; set; }
        public DateTime? EnteredDateTime { get; set; }

        public Visit Visit { get; set; }
        public string VisitId { get; set; }

        public Codes Snomeds { get; set; }
        public Codes Loincs { get; set; }

        public DateTime Low => Visit.VisitDate;
        public DateTime? High => Low;
        public Provider Provider { get; set; }
        public string FileNumber => "9000010.23";

        public override string ToString()
        {
            return $"Factor: {nameof(EventDateTime)}: {EventDateTime}, {nameof(EnteredDateTime)}: {EnteredDateTime}";
        }
    }
}
