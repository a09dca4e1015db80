/*
 * Hospital stay tied to a visit, running from the visit date to DischargeDate, with a discharge
 * SNOMED code and an admission source. Low reads Visit, so Visit must be set first.
 */
using System;

namespace Extractor.Core.Domain
{
    /// <summary>
    ///     VHospitalization
    /// </summary>
    public class VHospitalization : Entity<string>, IHealthEvent, IVisitEntity
    {
        private const string TRANSFER_FROM_A_DIFFERENT_HOSP = "4";
        private const string TRANSFER_FROM_A_HOSPICE_FACILI = "F";
        private const string TRANSFER_FROM_AMBULATORY_SURGE = "E";
        private const string TRANSFER_FROM_ANOTHER_FACILITY = "6";
        private const string TRANSFER_FROM_SNF = "5";

        public VHospitalization()
        {
            DischargeSnomed = string.Empty;
            VisitId = string.Empty;
        }

        public DateTime? MedListReviewedDate { get; set; }
        public DateTime DischargeDate { get; set; }
        public Visit Visit { get; set; }
        public string VisitId { get; set; }
        public string DischargeSnomed { get; set; }
        public string AdmissionSource { get; set; }

        /// <summary>
        /// True for five admission-source codes, matched exactly and case-sensitively. For example,
        /// "5" gives true, while "1", null or a lower-case "f" give false.
        /// </summary>
        public bool IsTransferred()
        {
            return AdmissionSource == TRANSFER_FROM_SNF
                   || AdmissionSource == TRANSFER_FROM_A_DIFFERENT_HOSP
                   || AdmissionSource == TRANSFER_FROM_A_HOSPICE_FACILI
                   || AdmissionSource == TRANSFER_FROM_AMBULATORY_SURGE
                   || AdmissionSource == TRANSFER_FROM_ANOTHER_FACILITY;
        }

        public DateTime Low => Visit.VisitDate;
        public DateTime? High => DischargeDate;
        public string FileNumber => "9000010.02";
    }
}
