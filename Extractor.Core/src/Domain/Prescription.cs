/*
 * Holds the dispensing details and status of one prescription. Only IsActive carries logic,
 * comparing StatusCode with the Active constant. The constructor empties the IEN, status and
 * remarks, so a new prescription reports inactive.
 */
using System;

namespace Extractor.Core.Domain
{
    /// <summary>
    ///     PRESCRIPTION
    /// </summary>
    public class Prescription
    {
        public const string Active = "0";

        public Prescription()
        {
            PrescriptionIEN = string.Empty;
            StatusCode = string.Empty;
            Remarks = string.Empty;
        }

        public string PrescriptionIEN { get; set; }
        public DateTime ExpirationDate { get; set; }
        public string StatusCode { get; set; }
        public bool DischargeMedication { get; set; }
        public DateTime? LastDispensedDate { get; set; }
        public string Quantity { get; set; }
        public string Refills { get; set; }
        public string Supply { get; set; }
        public string Dosage { get; set; }
        public string RouteSNOMED { get; set; }
        public string PrescriptionOrderId { get; set; }
        public string Remarks { get; set; }

        /// <summary>
        /// Exact ordinal match: "0" is active, while null, empty or " 0" are not.
        /// </summary>
        public bool IsActive()
        {
            return StatusCode == Active;
        }

        public DateTime? ReleasedDate { get; set; }
    }
}
