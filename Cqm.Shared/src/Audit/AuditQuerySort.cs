/*
 * Sort options for audit queries: time descending or ascending, or by category, type or event.
 */
namespace Cqm.Shared.Audit
{
    public enum AuditQuerySort
    {
        TimeDescending,
        TimeAscending,
        Category,
        Type,
        Event
    }
}
