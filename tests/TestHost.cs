/*
 * Builds the program's real web host in a unique temp content root, listening on a loopback
 * address. Tests can change service registrations before the host is built. Disposing the host
 * deletes the folder.
 */
using Extractor.Host;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Extractor.Tests;

/// <summary>
/// The program's own host, built with its content root in a fresh temp folder.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    public string ContentRoot { get; } = Path.Combine(Path.GetTempPath(), "extractor-tests-" + Guid.NewGuid().ToString("N"));
    public WebApplication App { get; }
    public IServiceProvider Services => App.Services;

    public TestHost(Action<IServiceCollection>? configure = null)
    {
        Directory.CreateDirectory(ContentRoot);
        // Port 0 lets the system pick a free port.
        var builder = HostConfiguration.CreateBuilder(new[] { "--contentRoot", ContentRoot, "--urls", "http://127.0.0.1:0" });
        configure?.Invoke(builder.Services);
        App = builder.Build();
    }

    public async ValueTask DisposeAsync()
    {
        await App.DisposeAsync();
        // An IOException during deletion is ignored, so a leftover file does not fail disposal.
        try { Directory.Delete(ContentRoot, true); } catch (IOException) { }
    }
}
