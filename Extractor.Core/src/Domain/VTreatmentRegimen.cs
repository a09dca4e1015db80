using System;


namespace Extractor.Core.Domain
{
    /**
     * The HiTreatmentRegimen reference data item defines Defines if patient has education on various topics,
     *  including asthma self-management education and nutrition education.
     * It has the following properties: value, value set,
     * https://phinvads.cdc.gov/vads/SearchResults.action?dtree_mode=using&valueSetName=Prescribed&order=asc&sortField=valueSetName&conceptDomainName=&source=0&type=name&offset=0
     **/

    public class VTreatmentRegimen : Entity<string>, IHealthEvent, IVisitEntity
    {
        public VTreatmentRegimen()
        {
            VisitId = string.Empty;
            SnomedCode = string.Empty;
        }
        public DateTime? EventDateTime { get; set; }
        public DateTime? EnteredDateTime { get; set; }

        public Visit Visit { get; set; }
        public string VisitId { get; set; }
        public string SnomedCode { get; set; }
        /// <summary>
        /// Needs Visit set. The regimen is a single point at the visit's date.
        /// </summary>
        public DateTime Low => this.Visit.VisitDate;

        public DateTime? High => Low;

        public Provider Provider { get; set; }
        public string FileNumber => "9000010.61";

        public override string ToString()
        {
            return $"{nameof(SnomedCode)}: {SnomedCode}, {nameof(EventDateTime)}: {EventDateTime}, {nameof(EnteredDateTime)}: {EnteredDateTime}";
        }
    }
}
