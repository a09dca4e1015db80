/*
 * Holds job batches in first-in, first-out order across threads. QueueBatch adds a batch and
 * releases the semaphore once, so the semaphore count matches the number of queued batches, and
 * DequeueBatchAsync waits on that count before taking one.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Cqm.Shared.BackgroundQueue
{
    public class BackgroundJobQueue : IBackgroundJobQueue
    {
        private readonly ConcurrentQueue<IBatch> workItems = new ConcurrentQueue<IBatch>();
        private readonly SemaphoreSlim signal = new SemaphoreSlim(0);

        public void QueueBatch(IBatch workItem)
        {
            if (workItem == null)
            {
                throw new ArgumentNullException(nameof(workItem));
            }

            workItems.Enqueue(workItem);
            signal.Release();
        }

        public async Task<IBatch> DequeueBatchAsync(CancellationToken cancellationToken)
        {
            // Waiting first means a batch is present before the dequeue; cancellation throws here,
            // before anything is removed.
            await signal.WaitAsync(cancellationToken);
            workItems.TryDequeue(out var workItem);

            return workItem;
        }
    }
}
