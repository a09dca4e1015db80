/*
 * Consultation request treated as a point event at its request date, with one SNOMED string plus a
 * list of further codes.
 */
using System;

namespace Extractor.Core.Domain
{
    public class RequestConsultation : Entity<string>, IHealthEvent
    {
        public RequestConsultation()
        {
            CprsStatusName = string.Empty;
            Snomed = string.Empty;
            // Snomeds starts as an empty list, separate from the single Snomed string.
            Snomeds = new Codes();
        }

        public string CprsStatusName { get; set; }
        public DateTime RequestDate { get; set; }
        public string Snomed { get; set; }
        public Codes Snomeds { get; set; }

        public Provider Provider { get; set; }

        public DateTime Low => RequestDate;
        public DateTime? High => Low;
        public string FileNumber => "123";

        /// <summary>
        /// Rejects only the exact status "DISCONTINUED/EDIT". An empty or null status and any other
        /// text pass, including the same text in lower case.
        /// </summary>
        public override bool IsValid()
        {
            if (string.IsNullOrEmpty(CprsStatusName))
            {
                return true;
            }

            return CprsStatusName != "DISCONTINUED/EDIT";
        }

        public override string ToString()
        {
            // The Snomeds count is added only when the list is non-null and non-empty, so a null
            // list does not throw here.
            return Snomeds == null || Snomeds.Count == 0
                ? $"{nameof(Id)}: {Id}, {nameof(Snomed)}: {Snomed}, {nameof(RequestDate)}: {RequestDate}"
                : $"{nameof(Id)}: {Id}, {nameof(Snomed)}: {Snomed}, {nameof(Snomeds)}: {Snomeds.Count}, {nameof(RequestDate)}: {RequestDate}";
        }
    }
}
