using Cqm.Shared.BackgroundQueue;

namespace Extractor.Host;

/// <summary>
/// Builds the program's host: every part registers here, so the program and its tests run the
/// same container.
/// </summary>
public static class HostConfiguration
{
    public static WebApplication Build(string[] args) => CreateBuilder(args).Build();

    public static WebApplicationBuilder CreateBuilder(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        Directory.CreateDirectory(Path.Combine(builder.Environment.ContentRootPath, "data"));
        builder.Services.AddBackgroundQueues();
        builder.Services.AddCqmServices();
        builder.Services.AddExtractor(builder.Environment);
        builder.Services.AddRpms();
        builder.Services.AddParsers();
        builder.Services.AddMeasures();
        return builder;
    }

    /// <summary>
    /// The batch queue and the work item queue, each drained by its hosted service.
    /// </summary>
    public static void AddBackgroundQueues(this IServiceCollection services)
    {
        services.AddSingleton<IBackgroundJobQueue, BackgroundJobQueue>();
        services.AddHostedService<BackgroundJobHostedService>();
        services.AddSingleton<IBackgroundTaskQueue, BackgroundTaskQueue>();
        services.AddHostedService<QueuedHostedService>();
    }
}
