/*
 * Infant-feeding entry for a visit with SNOMED codes. Low and High read Visit.VisitDate, so Visit
 * must be assigned before the time is read; EventDateTime and EnteredDateTime are not used here.
 */
using System;

namespace Extractor.Core.Domain
{
    /// <summary>
    ///     VInfantFeeding
    /// </summary>
    public class VInfantFeeding : Entity<string>, IHealthEvent, IVisitEntity
    {
        public VInfantFeeding()
        {
            Snomeds = new Codes();
            VisitId = string.Empty;
        }

        public DateTime? EventDateTime { get; set; }
        public DateTime? EnteredDateTime { get; set; }
        public Visit Visit { get; set; }
        public string VisitId { get; set; }

        public Codes Snomeds { get; set; }

        public DateTime Low => Visit.VisitDate;
        public DateTime? High => Low;
        public string FileNumber => "9000010.44";
    }
}
