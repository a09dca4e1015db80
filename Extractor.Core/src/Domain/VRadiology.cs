/*
 * Radiology event attached to a visit, holding a CPT code plus SNOMED and LOINC code sets. Its
 * time range is a single point at VisitDate, so EventDateTime and EnteredDateTime do not affect
 * Low or High.
 */
using System;

namespace Extractor.Core.Domain
{
    /*
     * Tests of interest lumped into the one yes Radiology item:
     * ECHOCARDIOGRAM,
     *  TRANSTHORACIC (ECHO, TTE) Complete
     *  In 9000010.13 CPS codes
     */
    public class VRadiology : Entity<string>, IHealthEvent, IVisitEntity
    {
        /// <summary>
        /// Starts with empty strings and code sets so codes can be added without null checks.
        /// </summary>
        public VRadiology()
        {
            VisitId = string.Empty;
            CPT = string.Empty;
            Snomeds = new Codes();
            Loincs = new Codes();
        }
        public string CPT { get; set; }

        public DateTime? EventDateTime { get; set; }
        public DateTime? EnteredDateTime { get; set; }

        public Visit Visit { get; set; }
        public DateTime VisitDate { get; set; }
        public string VisitId { get; set; }
        public Codes Snomeds { get; set; }
        public Codes Loincs { get; set; }

        public DateTime Low => VisitDate;

        public DateTime? High => Low;

        public Provider Provider { get; set; }
        public string FileNumber => "9000010.22";
    }
}
