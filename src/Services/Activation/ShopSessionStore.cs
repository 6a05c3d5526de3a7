// PLACEHOLDER (issue 4)
using IxroVio.Data;
namespace IxroVio.Services.Activation;
public sealed class StoredSession
{
    public string Email { get; init; } = "";
    public string ShopName { get; init; } = "";
    public string Role { get; init; } = "";
    public bool IsOwner { get; init; }
    public IReadOnlyCollection<string> Permissions { get; init; } = Array.Empty<string>();
}
public static class ShopSessionStore
{
    public static StoredSession? Read(AppDatabase db) => null;
}
