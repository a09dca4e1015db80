using System;


namespace Extractor.Core.Domain
{
    /**
     * The VMicroBiology reference data item defines a health issue item stored in Health Insight or Voalte.
     * It has properties used for all Microbiology test items.
     * Among the values of this data element are: Urinalysis (24362006), Blood Culture (General) (30088009), Methicillin resistant Staphylococcus aureus (272042008), Bacterial culture finding (169968003),
     * Organism specific culture and sensitivity Expert Rule (272181003), Microbiology culture and sensitivity report Expert Rule (441504003)
     *
     */
    public class VMicrobiology : Entity<string>, IVisitEntity, IHealthEvent
    {
        public VMicrobiology()
        {
            VisitId = string.Empty;
            Result = string.Empty;
            Loinc = string.Empty;
        }

        public override bool IsValid()
        {
            return !string.IsNullOrEmpty(Loinc);
        }

        public Visit Visit { get; set; }

        public string VisitId { get; set; }
        public DateTime VisitDate { get; set; }
        public DateTime? CollectionDate { get; set; }
        public DateTime? CompleteDate { get; set; }
        public DateTime? OrderingDate { get; set; }
        public string Result { get; set; }
        public string Loinc { get; set; }

        public bool HasOrder => OrderingDate != null;

        public bool HasResult => CompleteDate != null;

        /**
         * When there is no CollectionDate, use the date of the Visit.
         */
        public DateTime GetLowDateTime()
        {
            // Throws NullReferenceException when CollectionDate is null and Visit is not set.
            return CollectionDate ?? this.Visit.VisitDate;
        }

        /**
         * When there is no CollectionDate, use the date of the Visit.
         */
        public DateTime GetHighDateTime()
        {
            return GetLowDateTime();
        }

        /// <summary>
        /// Same rule as GetLowDateTime. Both must change together.
        /// </summary>
        public DateTime Low => CollectionDate ?? this.Visit.VisitDate;

        public DateTime? High => Low;

        public string FileNumber => "9000010.25";
    }
}
