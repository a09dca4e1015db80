using System;


namespace Extractor.Core.Domain
{
    /**
	 * The HiReferral reference data item defines Defines if patient that was referred to a specialist.
	 * When a patient is referred to a specialist SNOMED CT code point, it should set the flag to yes.
	 * Value set include : 
	 * https://phinvads.cdc.gov/vads/SearchResults.action?dtree_mode=using&valueSetName=Consult/Follow-Up&order=asc&sortField=valueSetName&conceptDomainName=&source=0&type=name&offset=0
     */
    public class VReferral : Entity<string>, IHealthEvent, IVisitEntity
    {
        public VReferral()
        {
            VisitId = string.Empty;
            SnomedCode = string.Empty;
        }
        public DateTime? EventDateTime { get; set; }
        public DateTime? EnteredDateTime { get; set; }

        public Visit Visit { get; set; }
        public string VisitId { get; set; }
        public string SnomedCode { get; set; }
        public Provider Provider { get; set; }

        /// <summary>
        /// Needs Visit set. The referral is a single point at the visit's date.
        /// </summary>
        public DateTime Low => this.Visit.VisitDate;

        public DateTime? High => Low;

        public string FileNumber => "9000010.59";

        public override string ToString()
        {
            return $"{nameof(SnomedCode)}: {SnomedCode}, {nameof(EventDateTime)}: {EventDateTime}, {nameof(EnteredDateTime)}: {EnteredDateTime}";
        }
    }
}
