/*
 * Tests start the program's host and check that its background queues run queued work. A batch of
 * jobs is dispatched to the handler registered for the job's type, and a job that throws does not
 * stop the jobs after it. A single work item is run by the QueuedHostedService the host registers.
 * Each test starts the host before queueing and stops it at the end.
 */
using Cqm.Shared.BackgroundQueue;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Extractor.Tests;

public class BackgroundQueueTests
{
    public record TestJob(string Id, bool Fail) : IJob
    {
        public string Tenant => "t1";
        public string Name => "test job " + Id;
    }

    public class TestJobHandler : IJobHandler<TestJob>
    {
        /// <summary>
        /// Static, so every handler instance the container makes writes to the same list, shared
        /// across tests too. It is locked because the queue's handlers and the test's polling can
        /// touch it at the same time.
        /// </summary>
        public static readonly List<string> Handled = new();
        public Task Handle(TestJob job)
        {
            if (job.Fail) throw new InvalidOperationException("job failed");
            lock (Handled) Handled.Add(job.Id);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task QueuedBatchRunsEachJobThroughItsHandlerAndSurvivesAFailingJob()
    {
        await using var host = new TestHost(services => services.AddTransient<IJobHandler<TestJob>, TestJobHandler>());
        await host.App.StartAsync();
        var queue = host.Services.GetRequiredService<IBackgroundJobQueue>();

        queue.QueueBatch(new Batch().Add(new TestJob("a", false)).Add(new TestJob("b", true)).Add(new TestJob("c", false)));

        // "c" is the last job queued, so seeing it is taken as the batch having run; WaitFor polls
        // up to about 10 seconds.
        await WaitFor(() => { lock (TestJobHandler.Handled) return TestJobHandler.Handled.Contains("c"); });
        // Job "b" throws before it is recorded, so only "a" and "c" remain, in queue order, which
        // also shows "c" ran after the failure.
        lock (TestJobHandler.Handled) Assert.Equal(new[] { "a", "c" }, TestJobHandler.Handled);
        await host.App.StopAsync();
    }

    [Fact]
    public async Task QueuedWorkItemRunsInQueuedHostedService()
    {
        await using var host = new TestHost();
        await host.App.StartAsync();
        Assert.Contains(host.Services.GetServices<IHostedService>(), s => s is QueuedHostedService);
        var done = new TaskCompletionSource<bool>();

        host.Services.GetRequiredService<IBackgroundTaskQueue>().QueueBackgroundWorkItem(token => { done.SetResult(true); return Task.CompletedTask; });

        // WaitAsync throws a TimeoutException after 10 seconds if the item never runs, so the test
        // fails instead of hanging.
        Assert.True(await done.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await host.App.StopAsync();
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        // Gives up silently after 200 tries 50 ms apart, about 10 seconds; the assertions that
        // follow then report the failure.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
    }
}
