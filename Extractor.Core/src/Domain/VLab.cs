using System;

namespace Extractor.Core.Domain
{
    /*
     * Captures all detected lab processes and results pertaining to a patient
     * Lab include Value, LOINC, Code List, Status, Placer Order Number, Order ID,
     * Result, Result Date, Enter in Error Codes, Service Code System,
     * Service Text Code, Specimen Source and Specimen Type
     * Value is a key label for a test or observation
     * Test value set is a reference code list that LOINC value present in ensmeble must match.
     * Example values for this data element include 'LDL-C Test','Hemoglobin A1C Level 7-9%',
     * 'Influenza Immunization', 'Fasting Blood Glucose Check'
     * LOINC is a the logical observation identifier names and codes code assigned to lab observation
     * ResultDate is the date in which the lab was resulted
     *
     * status values that need removed
     *
     *  T   description CANCELED
     *  DA  description DATA REPORTED
     *  DS  description DISCONTINUED
     *  DCP description DISCONTINUED
     *  D description DELETED,
     *  I description INVENTORY ,
     *  OUT description OUTSTANDING
     *  A description ACCESSIONED,
     *  S description LOADED,
     *  DUP description DUPLICATE
     *
     */
    public class VLab : Entity<string>, IHealthEvent, IVisitEntity
    {
        public VLab()
        {
            VisitId = string.Empty;
            CurrentStatusFlag = string.Empty;
            Results = string.Empty;
            Loinc = string.Empty;
            Loincs = new Codes();
        }

        public string CurrentStatusFlag { get; set; }
        public override bool IsValid()
        {
            // Deleted and accessioned statuses are rejected in both their code and word forms. The
            // comparison is exact and case-sensitive.
            if (CurrentStatusFlag == "D" || CurrentStatusFlag == "DELETED" || CurrentStatusFlag == "A" || CurrentStatusFlag == "ACCESSIONED")
                return false;
            // A lab with no LOINC is invalid even when its status is acceptable.
            return !string.IsNullOrEmpty(Loinc);
        }

        public Visit Visit { get; set; }
        public string VisitId { get; set; }
        
        public DateTime VisitDate { get; set; }
        public string Units { get; set; }
        public DateTime? OrderingDate { get; set; }

        public DateTime? CollectionDate { get; set; }
        public DateTime? ResultDate { get; set; }
        public string Results { get; set; }
        public string Loinc { get; set; }
        public Codes Loincs { get; set; }


        /// <summary>
        /// The first available date wins in the order ordering, collection, result, then visit
        /// date. The lab is a single point in time, so High equals Low.
        /// </summary>
        public DateTime Low => OrderingDate ?? CollectionDate ?? ResultDate ?? VisitDate;

        public DateTime? High => Low;

        public string FileNumber => "9000010.09";
      

        public override string ToString()
        {
            return "Loinc: " + Loinc;
        }
    }
}
