using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cqm.Shared.BackgroundQueue
{
    /// <summary>
    /// Represents a background task queue for handling long-running background work.
    /// </summary>
    public interface IBackgroundTaskQueue
    {
        /// <summary>
        /// Queues a background work item for execution on a background thread.
        /// </summary>
        /// <param name="workItem">The background work item to be queued.</param>
        void QueueBackgroundWorkItem(
            Func<CancellationToken, Task> workItem);

        /// <summary>
        /// Dequeues and returns the next background work item from the queue.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to observe while asynchronously waiting for a work item to be dequeued.</param>
        /// <returns>A task representing the dequeued background work item.</returns>
        Task<Func<CancellationToken, Task>> DequeueAsync(
            CancellationToken cancellationToken);
    }
}
