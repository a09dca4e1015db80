/*
 * High-level kinds of action an audit event records, from login and logout to upload and
 * scheduling.
 */
using System.Text.Json.Serialization;

namespace Cqm.Shared.Audit
{
    public enum AuditType
    {
        Login,
        Logout,
        Delete,
        Create,
        Update,
        Activate,
        Deactivate,
        Query,
        Upload,
        Download,
        Schedule
    }
}
