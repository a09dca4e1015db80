using System;


namespace Extractor.Core.Domain
{
    /*
     * https://phinvads.cdc.gov/vads/SearchResults.action?dtree_mode=using&valueSetName=Medication%20Administration%20Refusal%20Reason_Unknown&order=asc&sortField=valueSetName&conceptDomainName=&source=0&type=name&offset=0
     * Medication Administration Refusal Reason_Unknown  Patient Education 182913001
     * saying No to a patient education activity makes it nonvalid 
     * Self care management training given education - Patient (procedure)
       (428191000124101) - over 17 
       https://phinvads.cdc.gov/vads/ViewValueSet.action?id=2D1B03BF-66C6-E511-B599-00505685F620
     */
    public class VPatientEducation : Entity<string>, IHealthEvent, IVisitEntity
    {

        public VPatientEducation()
        {
            Snomeds = new Codes();
            Loincs = new Codes();
            LevelOfUnderstanding = string.Empty;
            VisitId = string.Empty;
            SnomedTopic = string.Empty;
        }
        public DateTime? EventDateTime { get; set; }
        public DateTime? EnteredDateTime { get; set; }
        public string LevelOfUnderstanding { get; set; }

        /**
         * The patient was not given the education or materials because they refused (5)
         * 
         * @return
         */
        public bool IsRefused()
        {
            // Only the exact string "5" counts as a refusal.
            return !string.IsNullOrEmpty(LevelOfUnderstanding) && LevelOfUnderstanding.Equals("5");
        }

        public Visit Visit { get; set; }
        public string VisitId { get; set; }
        public long? LengthOfEducation { get; set; }
        public string SnomedTopic { get; set; }

        public Codes Loincs { get; set; }

        public Codes Snomeds { get; set; }
        public Provider Provider { get; set; }

        /// <summary>
        /// Low and High need Visit to be set. VisitDate is read from the linked visit, not stored
        /// on this record.
        /// </summary>
        public DateTime Low => this.Visit.VisitDate;

        /*
         * Education and Training: The number of minutes spent in education related to a specific Education Topic Category. This is a numeric 3-character field.
         */
        public DateTime? High => LengthOfEducation == null ? null : Low.AddMinutes(LengthOfEducation.Value);

        public string FileNumber => "9000010.16";
    }
}
