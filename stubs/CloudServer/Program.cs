/*
 * Stands in for the shop's server (and its account server) so the counter can be run and tested
 * without it. An ASP.NET minimal API keeping everything in memory; it listens on the address given
 * with --urls. Build is what the tests call to start it in-process; the shops it keeps are the
 * ServerData singleton, which a test can take from app.Services to make a shop.
 */
namespace CloudServer;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The server with every route mapped, not yet started.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<ServerData>();
        var app = builder.Build();
        var data = app.Services.GetRequiredService<ServerData>();
        SyncRoutes.Map(app, data);
        AccountRoutes.Map(app, data);
        return app;
    }
}
