/*
 * Represents a problem-list entry and derives its codes, laterality code, time span and validity
 * from stored fields. Low falls back from onset to entry date. High stays open while the problem
 * is active and closes at the last-modified date once it is marked inactive. ProblemCodes merges
 * the SNOMED concept with the diagnosis code stripped of trailing dots. IsValid drops deleted
 * entries and those whose start year is 1870 or earlier.
 */
using System;
using System.Collections.Generic;

namespace Extractor.Core.Domain
{
    /// <summary>
    ///     PROBLEM
    /// </summary>
    public class Problem : Entity<string>, IPatientEntity,
        IProblem, IHealthEvent
    {
        public const string InActive = "I";
        public const string Deleted = "D";

        public Problem()
        {
            StatusCode = string.Empty;
            SnomedConceptCode = string.Empty;
            DiagnosisCode = string.Empty;
            LateralityAttributeQualifier = string.Empty;
        }

        public string FileNumber => "9000011";
        public DateTime? DateOnSet { get; set; }
        public DateTime DateEntered { get; set; }
        public DateTime DateLastModified { get; set; }
        public string StatusCode { get; set; }

        public Patient Patient { get; set; }

        public string SnomedConceptCode { get; set; }
        public string DiagnosisCode { get; set; }

        public string LateralityAttributeQualifier { get; set; }

        /// <summary>
        /// "LEFT" and "RIGHT", matched in any case, map to fixed codes. Any other text must have
        /// exactly two pipe-separated parts, and the second part is returned: "X|123" gives "123",
        /// while "X|1|2", "Left " or text without a pipe gives empty.
        /// </summary>
        public string LateralitySnomedCode
        {
            get
            {
                if (string.IsNullOrEmpty(LateralityAttributeQualifier))
                {
                    return string.Empty;
                }

                if (LateralityAttributeQualifier.ToUpper().Equals("LEFT"))
                {
                    return "7771000";
                }

                if (LateralityAttributeQualifier.ToUpper().Equals("RIGHT"))
                {
                    return "24028007";
                }

                var tokens = LateralityAttributeQualifier.Split("|");
                return tokens.Length != 2 ? string.Empty : tokens[1];
            }
        }

        /// <summary>
        /// A missing onset date falls back to DateEntered, which then also drives the year check in
        /// IsValid.
        /// </summary>
        public DateTime Low => DateOnSet ?? DateEntered;
        public DateTime? High => IsActive() ? (DateTime?)null : DateLastModified;

        public List<string> ProblemCodes
        {
            get
            {
                // A new list is built on every read. Its order is SNOMED first, then diagnosis,
                // and empty sources are skipped, so the list can hold zero, one or two entries.
                var codes = new List<string>();

                if (!string.IsNullOrEmpty(SnomedConceptCode))
                {
                    codes.Add(SnomedConceptCode);
                }

                if (!string.IsNullOrEmpty(DiagnosisCode))
                {
                    // Only trailing dots go: "250." becomes "250", while "250.00" is unchanged.
                    codes.Add(DiagnosisCode.TrimEnd('.'));
                }

                return codes;
            }
        }

        public Codes SeverityCodes { get; set; }

        /// <summary>
        /// Anything other than exactly "I", including empty and "D", counts as active, which leaves
        /// High null.
        /// </summary>
        public bool IsActive()
            => string.IsNullOrEmpty(StatusCode) || StatusCode != InActive;

        public override bool IsValid()
        {
            // An empty status skips the deleted check and tests only the year.
            if (string.IsNullOrEmpty(StatusCode))
            {
                return Low.Year > 1870;
            }

            return (StatusCode != Deleted) && Low.Year > 1870;
        }

        public override string ToString()
        {
            return $"{nameof(Id)}: {Id}, " +
                   $"{nameof(SnomedConceptCode)}: {SnomedConceptCode}, " +
                   $"{nameof(DiagnosisCode)}: {DiagnosisCode}, " +
                   $"{nameof(DateOnSet)}: {DateOnSet}, " +
                   $"{nameof(DateEntered)}: {DateEntered}, " +
                   $"{nameof(StatusCode)}: {StatusCode}";
        }
    }
}
