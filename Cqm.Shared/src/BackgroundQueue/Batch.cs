/*
 * Collects jobs into an ordered batch through chainable Add calls; Jobs yields them in the order
 * they were added, and HasJobs reports whether any were added.
 */
using System.Collections.Generic;

namespace Cqm.Shared.BackgroundQueue
{
    public class Batch : IBatch
    {
        private readonly Queue<IJob> queue = new();

        public IBatch Add(IJob job)
        {
            queue.Enqueue(job);
            return this;
        }

        public IBatch Add(IEnumerable<IJob> jobs)
        {
            foreach (var job in jobs)
            {
                queue.Enqueue(job);
            }
            return this;
        }

        public bool HasJobs()
        {
            return queue.Count > 0;
        }

        public IEnumerable<IJob> Jobs => queue;
    }
}
