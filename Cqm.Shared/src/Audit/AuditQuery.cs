/*
 * Carries the filters and sort choice for a paged audit event search; each filter is optional, and
 * the page number and page size come from the inherited paging base.
 */
using System;
using Cqm.Shared.Models;

namespace Cqm.Shared.Audit
{
    public class AuditQuery : PagedQuery<AuditEvent>
    {

        public string TenantId { get; set; }
        public AuditEventCategory? Category { get; set; }
        public AuditType? Type { get; set; }
        public string Event { get; set; }
        public string UserName { get; set; }
        public DateTime? FromDateTime { get; set; }
        public DateTime? ToDateTime { get; set; }
        public AuditQuerySort? SortBy { get; set; }

    }
}
