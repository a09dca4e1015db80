/*
 * Dental service entry for a visit, spanning the visit admit time.
 */
using System;

namespace Extractor.Core.Domain
{
    /// <summary>
    ///     VDental.cs V File
    /// </summary>
    public class VDental : Entity<string>, IHealthEvent, IVisitEntity
    {
        public VDental()
        {
            ServiceCode = string.Empty;
            VisitServiceCategory = string.Empty;
            VisitId = string.Empty;
        }

        public string FileNumber => "9000010.05";

        public string ServiceCode { get; set; }

        /// <summary>
        /// "D" is prefixed only when ServiceCode contains no "D" anywhere: "1110" becomes "D1110",
        /// while "D1110" or "1D" is unchanged. A null ServiceCode throws.
        /// </summary>
        public string DentalCode => !ServiceCode.Contains('D') ? ServiceCode.Insert(0, "D") : ServiceCode;

        public Visit Visit { get; set; } //Navigation property to link visit
        public DateTime VisitAdmitDateTime { get; set; }
        public string VisitServiceCategory { get; set; }

        public DateTime Low => VisitAdmitDateTime;
        public DateTime? High => Low;
        public string VisitId { get; set; } //Foreign key

        /// <summary>
        /// Null, "C" and "E" are not encounters; the empty constructor default is.
        /// </summary>
        public bool IsEncounterVisit()
        {
            switch (VisitServiceCategory)
            {
                case null:
                case "C":
                case "E":
                    return false;
                default:
                    return true;
            }
        }
    }
}
