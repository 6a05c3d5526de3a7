/*
 * Who is signed in on this computer, kept in this computer's settings (so the machine file carries
 * it from one start to the next). The session is what the account server said at sign-in: the
 * email, the shop, the role, whether it is the owner, what a staff login may open, and the token
 * the later account calls carry.
 */
using System.Text.Json;
using IxroVio.Data;

namespace IxroVio.Services.Activation;

/// <summary>One signed-in login, as the account server described it.</summary>
public sealed class StoredSession
{
    public string Email { get; init; } = "";
    public string ShopName { get; init; } = "";
    public string Role { get; init; } = "";
    public bool IsOwner { get; init; }
    /// <summary>What a staff login may open (bill.create, reports.view, …); the owner needs none.</summary>
    public IReadOnlyCollection<string> Permissions { get; init; } = Array.Empty<string>();
    /// <summary>Proves this computer's sign-in to the account server.</summary>
    public string Token { get; init; } = "";
}

public static class ShopSessionStore
{
    private const string Key = "shop_session_v1";

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The stored session, or null when nobody is signed in (or what is stored cannot be read).</summary>
    public static StoredSession? Read(AppDatabase db)
    {
        var text = db.GetSetting(Key);
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            return JsonSerializer.Deserialize<StoredSession>(text, Json);
        }
        catch (JsonException)
        {
            // A damaged entry counts as nobody signed in, so the counter asks for a sign-in again.
            return null;
        }
    }

    public static void Save(AppDatabase db, StoredSession session)
        => db.SetSetting(Key, JsonSerializer.Serialize(session, Json));

    public static void Clear(AppDatabase db) => db.DeleteSetting(Key);
}
