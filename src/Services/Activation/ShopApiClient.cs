/*
 * Calls the shop's own routes on its server (the shop's settings, its firms, a firm's prefix) at
 * the sync address this computer was connected to, with the shop's key and this computer's letter.
 * Bodies go and come as JSON. Nothing here throws for a failed call: an unreachable server and a
 * refusal both come back as an answer that is not Ok, carrying the words worth showing.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using IxroVio.Data;

namespace IxroVio.Services.Activation;

/// <summary>
/// What a call to the shop's server came back with. Body is the server's JSON, an array or an
/// object. SignedOut: the account server said this computer is not signed in.
/// </summary>
public sealed record ShopApiAnswer(bool Ok, string? Error, JsonNode? Body, bool SignedOut = false);

/// <summary>The shop's routes on its server, for the screens that read and change the shop itself.</summary>
public sealed class ShopApiClient
{
    /// <summary>One client for every call; the screens make a ShopApiClient per click.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>camelCase field names, dictionary keys as they are.</summary>
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    private readonly AppDatabase _db;

    public ShopApiClient(AppDatabase db) => _db = db;

    public Task<ShopApiAnswer> GetAsync(string path) => SendAsync(HttpMethod.Get, path, null);

    public Task<ShopApiAnswer> PostAsync(string path, object body) => SendAsync(HttpMethod.Post, path, body);

    private async Task<ShopApiAnswer> SendAsync(HttpMethod method, string path, object? body)
    {
        var baseUrl = _db.GetSetting("cloud_base_url_v1")?.Trim();
        if (string.IsNullOrEmpty(baseUrl))
            return new ShopApiAnswer(false, "This computer is not connected to your shop on the server.", null);

        try
        {
            using var request = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + path);
            request.Headers.TryAddWithoutValidation("x-shop-key", _db.GetSetting("cloud_shop_key_v1")?.Trim() ?? "");
            request.Headers.TryAddWithoutValidation("x-device-id",
                string.IsNullOrWhiteSpace(_db.GetSetting("device_letter_v1")) ? "A" : _db.GetSetting("device_letter_v1")!.Trim());
            if (body is not null)
                request.Content = new StringContent(JsonSerializer.Serialize(body, Wire), Encoding.UTF8, "application/json");

            using var response = await Http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            JsonNode? answer;
            try { answer = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
            catch (JsonException) { answer = null; }

            if (response.IsSuccessStatusCode) return new ShopApiAnswer(true, null, answer);
            // The server's own words, when it gave any.
            var said = answer as JsonObject;
            return new ShopApiAnswer(false,
                Said(said?["error"]) ?? Said(said?["detail"]) ?? $"The server answered ({(int)response.StatusCode}).", answer);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ShopApiAnswer(false, "Could not reach the cloud server.", null);
        }
    }

    private static string? Said(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;
}
