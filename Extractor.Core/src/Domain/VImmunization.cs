/*
 * Immunization entry for a visit with an immunization code and a SNOMED list. Its time comes from
 * its own VisitDate property rather than the Visit object, so it works without Visit loaded but
 * needs VisitDate set.
 */
using System;

namespace Extractor.Core.Domain
{
    /// <summary>
    ///     VIMMUNIZATION
    /// </summary>
    public class VImmunization : Entity<string>, IHealthEvent, IVisitEntity
    {
        public VImmunization()
        {
            Snomeds = new Codes();
            ImmunizationCode = string.Empty;
            VisitId = string.Empty;
        }

        public DateTime? EventDateTime { get; set; }
        public DateTime? EnteredDateTime { get; set; }
        public Visit Visit { get; set; }
        public DateTime VisitDate { get; set; }
        public string VisitId { get; set; }


        public string ImmunizationCode { get; set; }
        public Codes Snomeds { get; set; }

        public DateTime Low => VisitDate;
        public DateTime? High => Low;
        public Provider Provider { get; set; }
        public string FileNumber => "9000010.11";

        public override string ToString()
        {
            return $"{nameof(ImmunizationCode)}: {ImmunizationCode}," +
                   $"{nameof(EventDateTime)}: {EventDateTime}, {nameof(EnteredDateTime)}: {EnteredDateTime}";
        }
    }
}
