/*
 * Batch of background jobs; both Add overloads return the batch so calls can chain.
 */
using System.Collections.Generic;

namespace Cqm.Shared.BackgroundQueue
{
    public interface IBatch
    {
        IBatch Add(IJob job);
        IBatch Add(IEnumerable<IJob> jobs);
        bool HasJobs();
        IEnumerable<IJob> Jobs { get; }
    }
}
