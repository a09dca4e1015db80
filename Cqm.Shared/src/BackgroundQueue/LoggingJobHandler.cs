/*
 * Wraps another handler for the same job type and logs each job before and after it runs, with the
 * elapsed milliseconds. If the wrapped handler throws, the exception propagates and no completion
 * line is logged.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Cqm.Shared.BackgroundQueue
{
    public class LoggingJobHandler<T> : IJobHandler<T> where T : IJob
    {
        private readonly IJobHandler<T> decorated;
        private readonly ILogger<T> logger;

        public LoggingJobHandler(IJobHandler<T> decorated, ILogger<T> logger)
        {
            this.decorated = decorated;
            this.logger = logger;
        }

        public async Task Handle(T job)
        {
            logger.LogInformation("Executing job {@Job}", job);

            var stopwatch = new Stopwatch();
            stopwatch.Start();
            await decorated.Handle(job);
            stopwatch.Stop();

            // The {Elapsed:000} format pads to at least three digits, so 7 ms logs as 007.
            logger.LogInformation("Executed job {@Job} in {Elapsed:000} ms.", job, stopwatch.ElapsedMilliseconds);
        }
    }
}
