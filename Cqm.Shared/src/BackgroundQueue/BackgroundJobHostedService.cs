/*
 * Runs queued job batches on a background loop for the host's lifetime. StartAsync launches the
 * loop on the thread pool. The loop awaits the next batch from the shared job queue and runs its
 * jobs one at a time, each in its own DI scope, using the handler registered for the job's runtime
 * type. A job that fails is logged, and the loop moves on. StopAsync cancels the shared shutdown
 * token, which interrupts the dequeue wait and ends the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Cqm.Shared.BackgroundQueue
{
    public class BackgroundJobHostedService : IHostedService
    {
        private readonly IServiceProvider serviceProvider;
        private readonly CancellationTokenSource shutdown = new();
        private Task backgroundTask;
        private readonly ILogger logger;
        
        public BackgroundJobHostedService(IBackgroundJobQueue taskQueue, ILoggerFactory loggerFactory, IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
            TaskQueue = taskQueue;
            logger = loggerFactory.CreateLogger<BackgroundJobHostedService>();
        }

        public IBackgroundJobQueue TaskQueue { get; }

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
                var batch = await TaskQueue.DequeueBatchAsync(shutdown.Token);
                foreach (var job in batch.Jobs)
                {
                    await ExecuteJob(job);
                }
            }
        }

        private async Task ExecuteJob(IJob workItem)
        {
            using var scope = serviceProvider.CreateScope();
            try
            {
                // Closes the open handler interface over the job's concrete type, so a job of type
                // X resolves IJobHandler<X>; dynamic dispatch then binds Handle for that type at
                // run time.
                var handlerType = typeof(IJobHandler<>).MakeGenericType(workItem.GetType());
                dynamic handler = scope.ServiceProvider.GetService(handlerType);
                await handler.Handle((dynamic)workItem);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error occurred executing workItem.");
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("Queued Hosted Service is stopping");

            shutdown.Cancel();
            // Completes when the loop finishes or when the host's stop token is cancelled,
            // whichever comes first; Delay(-1) never completes on its own.
            return Task.WhenAny(backgroundTask, Task.Delay(-1, cancellationToken));
        }
    }
}
