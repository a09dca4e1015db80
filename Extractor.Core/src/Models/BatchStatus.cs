/*
 * Batch lifecycle states; Failed takes the next implicit value, 3.
 */
namespace Extractor.Core.Models
{
    public enum BatchStatus
    {
        Scheduling = 0,
        Running = 1,
        Completed = 2,
        Failed
    }
}
