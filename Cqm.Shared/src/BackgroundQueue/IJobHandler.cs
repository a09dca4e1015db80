/*
 * Handles one job asynchronously; contravariance lets a handler for a base job type serve derived
 * types.
 */
using System.Threading.Tasks;

namespace Cqm.Shared.BackgroundQueue
{
    public interface IJobHandler<in T> where T : IJob
    {
        Task Handle(T job);
    }
}
