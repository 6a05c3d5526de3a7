/*
 * Starts the stand-in server in-process on 127.0.0.1, on a free port, for the tests that talk to it.
 */
using Microsoft.AspNetCore.Builder;

namespace IxroVio.Tests;

public sealed class TestServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private TestServer(WebApplication app, string address)
    {
        _app = app;
        Address = address;
    }

    /// <summary>Where it listens, such as http://127.0.0.1:41234.</summary>
    public string Address { get; }

    public static async Task<TestServer> StartAsync()
    {
        var app = CloudServer.Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await app.StartAsync();
        return new TestServer(app, app.Urls.First());
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>The shops the stand-in keeps, so a test can make one.</summary>
    public CloudServer.ServerData Data => (CloudServer.ServerData)_app.Services.GetService(typeof(CloudServer.ServerData))!;
}
