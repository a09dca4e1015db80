using System.Threading;
using System.Threading.Tasks;

namespace Cqm.Shared.BackgroundQueue
{
    /// <summary>
    /// Represents a background task queue for handling long-running background work.
    /// </summary>
    public interface IBackgroundJobQueue
    {
        void QueueBatch(IBatch workItem);

        /// <summary>
        /// Waits for the next batch. The token ends the wait during shutdown.
        /// </summary>
        Task<IBatch> DequeueBatchAsync(CancellationToken cancellationToken);
    }
}
