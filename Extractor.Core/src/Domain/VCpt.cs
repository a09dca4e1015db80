/*
 * Holds a CPT procedure entry for a visit, with attached SNOMED and LOINC code lists, a provider
 * and a service category. Its time span is fixed at the visit admit time rather than
 * EventDateTime. IsEncounterVisit excludes a null category and the categories "C" and "E".
 * Modifiers gathers the two private modifier values into a new list and leaves out empty ones.
 */
using System;
using System.Collections.Generic;

namespace Extractor.Core.Domain
{
    /// <summary>
    ///     Measure CPT - VSIT/ENCOUNTER & Ordering Measures also Two
    /// </summary>
    public class VCpt : Entity<string>, IHealthEvent, IVisitEntity
    {
        public VCpt()
        {
            Snomeds = new Codes();
            Loincs = new Codes();
            CptCode = string.Empty;
            VisitServiceCategory = string.Empty;
            VisitId = string.Empty;
        }

        public string FileNumber => "9000010.18";
        public string CptCode { get; set; }

        public Visit Visit { get; set; } //Navigation property to link visit

        public DateTime? EventDateTime { get; set; }
        public DateTime VisitAdmitDateTime { get; set; }
        public Codes Snomeds { get; set; }
        public Codes Loincs { get; set; }
        public string Diagnosis { get; set; }
        public string VisitServiceCategory { get; set; }

        public DateTime Low => VisitAdmitDateTime;
        public DateTime? High => Low;
        public string VisitId { get; set; } //Foreign key
        public Provider Provider { get; set; }

        private string Modifier { get; set; }
        private string Modifier2 { get; set; }

        public bool IsEncounterVisit()
        {
            // The empty string set by the constructor falls through to default and counts as an
            // encounter, while null does not.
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

        /// <summary>
        /// Each read builds a new list, so adding to it never changes the stored modifiers. For
        /// example, Modifier "X" with an empty Modifier2 gives a list holding only "X".
        /// </summary>
        public List<string> Modifiers =>
            new List<string>
                {
                    Modifier,
                    Modifier2
                }
                .FindAll(x => !string.IsNullOrEmpty(x));
        // Exclude nulls or empty strings
    }
}
