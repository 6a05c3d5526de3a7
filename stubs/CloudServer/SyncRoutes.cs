// PLACEHOLDER (issue 3)
namespace CloudServer;

public static class SyncRoutes
{
    public static void Map(WebApplication app, ServerData data) { }
}
