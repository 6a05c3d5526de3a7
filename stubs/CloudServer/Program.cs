/*
 * Stands in for the shop's server (and its account server) so the counter can be run and tested
 * without it. An ASP.NET minimal API keeping everything in memory; it listens on the address given
 * with --urls. Build is what the tests call to start it in-process.
 */
namespace CloudServer;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The server with every route mapped, not yet started.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var data = new ServerData();
        SyncRoutes.Map(app, data);
        AccountRoutes.Map(app, data);
        return app;
    }
}
