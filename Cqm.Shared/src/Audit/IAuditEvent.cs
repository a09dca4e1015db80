using System;
using System.Collections.Generic;

namespace Cqm.Shared.Audit
{
    /// <summary>
    /// Represents an auditable event in the system.
    /// </summary>
    public interface IAuditEvent
    {
        /// <summary>
        /// Id and EventDateTime are read-only here. Implementations set them once, and both feed
        /// the security hash.
        /// </summary>
        string Id { get; }
        string TenantId { get; set; }
        string UserId { get; set; }
        DateTimeOffset EventDateTime { get; }
        string Event { get; set; }
        string Description { get; set; }
        List<Attribute> Attributes { get; set; }


        // A relatively high-level assessment of what specific type of event took place.
        AuditType Type { get; set; }
        AuditEventCategory Category { get; set; }
        /// <summary>
        /// A numeric value kept apart from SecurityHash. Only SecurityHash receives the digest
        /// string.
        /// </summary>
        long Hash { get; set; }
        string SecurityHash { get; set; }

        /// <summary>
        /// Returns the hex digest of the hashed fields, or null when the generator catches an
        /// ArgumentNullException.
        /// </summary>
        string CalculateHash();
    }
}
