using System;

namespace Extractor.Core.Domain
{
    /*
     * Procedures - value and code_list:  1. all surgical procedures are found in the HS Procedures list.
     * The significant surgical Procedures are contained in the Stratification Codes-Procedures list
     * Distinct from Medical Procedures,
     * Prevention – Surgical
     * https://phinvads.cdc.gov/vads/ViewValueSet.action?id=586C41D8-EE08-E011-8B8A-0050568A0047
     */
    public class VProcedure : Entity<string>, IHealthEvent, IVisitEntity
    {
        public VProcedure()
        {
            VisitId = string.Empty;
            Principal = string.Empty;
            ProcedureCode = string.Empty;
            Snomeds = new Codes();
        }
        public override bool IsValid()
        {
            // A procedure without a code is invalid.
            return !string.IsNullOrEmpty(ProcedureCode);
        }

        public Visit Visit { get; set; }
        public string VisitId { get; set; }
        public DateTime VisitDate { get; set; }
        public string Principal { get; set; }
        public string ProcedureCode { get; set; }
        public DateTime? EventDateTime { get; set; }
        public DateTime ProcedureDate { get; set; }
        public Codes Snomeds { get; set; }
        public Provider Provider { get; set; }

        public bool IsPrimary()
        {
            // Only "Y" or "y" marks the primary procedure. Any other value, including an empty
            // one, does not.
            return Principal == "Y" || Principal == "y";
        }

        public override string ToString()
        {
            return $"{nameof(ProcedureDate)}: {ProcedureDate}, {nameof(EventDateTime)}: {EventDateTime}, {nameof(ProcedureCode)}: {ProcedureCode}";
        }

        public DateTime Low => VisitDate;

        /// <summary>
        /// The visit's recorded checkout is used when present. A missing Visit or a missing
        /// checkout falls back to Low. Derived checkout dates are not used here.
        /// </summary>
        public DateTime? High => Visit?.CheckOutDate ?? Low;

        public string FileNumber => "9000010.08";
    }
}
