// PLACEHOLDER (issue 4)
namespace CloudServer;

public static class AccountRoutes
{
    public static void Map(WebApplication app, ServerData data) { }
}
