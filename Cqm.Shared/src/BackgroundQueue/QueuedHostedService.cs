/*
 * Runs queued delegates one at a time on a background loop for the host's lifetime. StartAsync
 * starts the loop on the thread pool. Each delegate receives the shutdown token so it can stop
 * early, and an exception from a delegate is logged without ending the loop. StopAsync cancels
 * that token and waits for the loop or the host's stop token, whichever finishes first.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Cqm.Shared.BackgroundQueue
{
    public class QueuedHostedService : IHostedService
    {
        private readonly CancellationTokenSource shutdown = new();
        private Task backgroundTask;
        private readonly ILogger logger;
        
        public QueuedHostedService(IBackgroundTaskQueue taskQueue, ILoggerFactory loggerFactory)
        {
            TaskQueue = taskQueue;
            logger = loggerFactory.CreateLogger<QueuedHostedService>();
        }

        public IBackgroundTaskQueue TaskQueue { get; }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("Queued Hosted Service is starting");
            backgroundTask = Task.Run(BackgroundProceessing);

            return Task.CompletedTask;
        }

        private async Task BackgroundProceessing()
        {
            while (!shutdown.IsCancellationRequested)
            {
                // The dequeue sits outside the try, so cancellation during the wait ends the loop
                // instead of being logged as a work-item error.
                var workItem = await TaskQueue.DequeueAsync(shutdown.Token);
                try
                {
                    await workItem(shutdown.Token);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error occurred executing workItem.");
                }
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("Queued Hosted Service is stopping");

            shutdown.Cancel();
            return Task.WhenAny(backgroundTask, Task.Delay(-1, cancellationToken));
        }
    }
}
