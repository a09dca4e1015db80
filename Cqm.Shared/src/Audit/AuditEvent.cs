/*
 * Serializable audit record: its second constructor sets a new GUID id and the current UTC time,
 * starts an empty attribute list and upper-cases the user id. CalculateHash hands the event to
 * HashGenerator, which digests the core fields but not Attributes, Hash or SecurityHash.
 */
using System;
using System.Collections.Generic;

namespace Cqm.Shared.Audit
{
    [Serializable]
    public class AuditEvent : IAuditEvent
    {
        /// <summary>
        /// Leaves every property unset, including a null Attributes list.
        /// </summary>
        public AuditEvent()
        {
        }

        public AuditEvent(string userId, string tenantId)
        {
            Id = Guid.NewGuid().ToString();
            EventDateTime = DateTimeOffset.UtcNow;
            Attributes = new();
            // A null user id stays null, and ToUpper uses the current culture.
            UserId = userId?.ToUpper();
            TenantId = tenantId;
        }

        public string Id { get; set; }
        public string TenantId { get; set; }
        public string UserId { get; set; }
        public AuditEventCategory Category { get; set; }
        public DateTimeOffset EventDateTime { get; set; }
        public string Event { get; set; }
        public AuditType Type { get; set; }
        public string Description { get; set; }
        public List<Attribute> Attributes { get; set; }

        public long Hash { get; set; }

        public string SecurityHash { get; set; }
        public string CalculateHash()
        {
            return HashGenerator.CalculateHash(this);
        }
    }
}
