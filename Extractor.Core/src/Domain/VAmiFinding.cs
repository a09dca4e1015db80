/*
 * A single finding under a VAmi record, identified by LOINC code. It does not derive from Entity,
 * so it defines its own Id.
 */
using System;


namespace Extractor.Core.Domain
{
    /// <summary>
    ///     Measure VAmi.cs - Findings Class
    /// </summary>
    public class VAmiFinding : IHealthEvent
    {
        public VAmiFinding()
        {
            Id = string.Empty;
        }

        public string Id { get; set; }
        public string Loinc { get; set; }
        public virtual DateTime? EventDateTime { get; set; }
        public virtual DateTime EnteredDateTime { get; set; }
        /// <summary>
        /// Uses EventDateTime when set and falls back to EnteredDateTime, which never fails because
        /// it is non-nullable.
        /// </summary>
        public virtual DateTime Low => EventDateTime ?? EnteredDateTime;

        public virtual DateTime? High => Low;
        public string FileNumber => "9000010.62";
    }
}
