using System.Threading.Tasks;

namespace Cqm.Shared.Audit
{
    /// <summary>
    /// Represents an audit log that stores auditable events.
    /// </summary>
    public interface IAuditLog
    {
        /// <summary>
        /// Storage of an auditable event in the audit log asynchronously.
        /// </summary>
        /// <param name="event">
        /// An AuditEvent object which encapsulates the audit event details.
        /// </param>
        Task Audit(IAuditEvent @event);
    }
}
