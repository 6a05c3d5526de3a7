/*
 * Signs this computer in and out of the shop's account, and keeps the shop's plan. Signing in asks
 * the account server, stores the session it answers with and connects the cloud client to the
 * shop's sync address and key; signing out frees this counter's place on the server and clears
 * both. RecheckAsync asks the server for the plan and stores the answer and the session it carries,
 * or signs out here when the server no longer knows this computer; Current reads what is stored,
 * and anything but a paid answer refuses new bills. The staff calls are the owner's, for
 * StaffWindow. Every call carries the token the sign-in gave.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using IxroVio.Cloud;
using IxroVio.Data;
using IxroVio.Services.Sync;

namespace IxroVio.Services.Activation;

/// <summary>
/// What the plan allows: the line the top bar shows, the lock warning (null when there is none),
/// and whether a new bill may be made. Nothing else is refused on an unpaid plan.
/// </summary>
public sealed record Entitlement(string Summary, string? Warning, bool CanBill);

public sealed class ActivationService
{
    /// <summary>The product's own account server, used unless the account_url_v1 setting names another.</summary>
    public const string DefaultAccountUrl = "https://account.retailcloud.example";

    /// <summary>The plan as the server last gave it, with when it was asked.</summary>
    private const string PlanKey = "plan_v1";

    /// <summary>How long a stored plan answer stands before RecheckAsync(false) asks again.</summary>
    private static readonly TimeSpan AskEvery = TimeSpan.FromHours(1);

    /// <summary>The account server's own client; the shop's server has CloudClient and ShopApiClient.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly AppDatabase _db;

    public ActivationService(AppDatabase db) => _db = db;

    /// <summary>Where the account server is: the account_url_v1 setting, or the product's own address.</summary>
    public string AccountUrl => CloudClient.NormaliseAddress(
        _db.GetSetting("account_url_v1") is { } url && !string.IsNullOrWhiteSpace(url) ? url : DefaultAccountUrl);

    /// <summary>The email this computer is signed in with, or empty when nobody is.</summary>
    public string SignedInEmail => ShopSessionStore.Read(_db)?.Email ?? "";

    /// <summary>
    /// Signs in. Returns null when signed in (the session stored and the counter connected to the
    /// shop's server), else what to tell the person; nothing is stored then.
    /// </summary>
    public async Task<string?> SignInAsync(string email, string password)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/account/sign-in",
            new { email, password, device = DeviceIdentity.Current.DeviceId }, token: null);
        if (!answer.Ok) return answer.Error;

        var session = SessionIn(answer.Body);
        var syncUrl = Text(answer.Body, "syncUrl");
        var shopKey = Text(answer.Body, "shopKey");
        if (session == null || syncUrl == null || shopKey == null)
            return "The account server's answer could not be read. Try again in a moment.";

        ShopSessionStore.Save(_db, session);
        using (var cloud = new CloudClient(_db)) cloud.Connect(syncUrl, shopKey);
        // A plan stored for an earlier sign-in may be another shop's: the next check asks afresh.
        _db.DeleteSetting(PlanKey);
        return null;
    }

    /// <summary>
    /// Frees this counter's place on the server, then forgets the session, the connection and the
    /// plan here. A server that cannot be reached does not stop the sign-out on this computer.
    /// </summary>
    public void SignOut()
    {
        if (ShopSessionStore.Read(_db) is { } session)
        {
            // Waited on from a worker thread, as the settings gate's posts are, so the screen's
            // thread is never the one the answer needs.
            var freed = Task.Run(() => SendAsync(HttpMethod.Post, "/api/account/sign-out", new { }, session.Token));
            if (!freed.Wait(Http.Timeout) || !freed.Result.Ok)
                App.Log("Signing out: the server did not free this counter's place. " + (freed.IsCompleted ? freed.Result.Error : ""));
        }
        Forget();
    }

    /// <summary>Forgets the session, the connection, the plan and the shop's shared settings here.</summary>
    private void Forget()
    {
        ShopSessionStore.Clear(_db);
        using (var cloud = new CloudClient(_db)) cloud.Disconnect();
        _db.DeleteSetting(PlanKey);
        // The shop's shared settings are its own: the next shop signed in here brings its own.
        foreach (var key in ShopSettingsSync.Keys) MachineFile.Remember(key, null);
    }

    /// <summary>
    /// Asks the server for the shop's plan and stores the answer, with the session it carries.
    /// Without force, an answer less than an hour old stands. An answer that this computer is not
    /// signed in (its login removed, or its place freed) signs it out here; an answer that does
    /// not come leaves what is stored as it was.
    /// </summary>
    public async Task RecheckAsync(bool force)
    {
        if (ShopSessionStore.Read(_db) is not { } session) return;
        if (!force && StoredPlan()?["checkedAt"]?.GetValue<long>() is { } at
            && Clock.Now() - at < (long)AskEvery.TotalSeconds) return;

        var answer = await SendAsync(HttpMethod.Get, "/api/account/plan", null, session.Token);
        if (answer.SignedOut)
        {
            App.Log("Plan check: " + answer.Error);
            Forget();
            return;
        }
        if (!answer.Ok || answer.Body is not JsonObject plan)
        {
            App.Log("Plan check: " + (answer.Error ?? "the server sent no plan."));
            return;
        }
        // The session as the server has it now: the shop's name and the login's permissions.
        if (SessionIn(plan) is { } now) ShopSessionStore.Save(_db, now);
        plan.Remove("session");
        plan["checkedAt"] = Clock.Now();
        // Kept for this run only, never in the machine file: each start asks the server afresh.
        _db.WriteSettingQuietly(PlanKey, plan.ToJsonString());
    }

    /// <summary>What the stored plan allows. No stored answer, or an unpaid one, refuses new bills.</summary>
    public Entitlement Current()
    {
        var plan = StoredPlan();
        if (plan == null)
            return new Entitlement("Plan not checked yet",
                "The shop's plan could not be checked, so bills can't be made until the plan is renewed.", false);

        var name = Text(plan, "plan") ?? "Plan";
        return plan["paid"] is JsonValue paid && paid.TryGetValue<bool>(out var yes) && yes
            ? new Entitlement(name, null, true)
            : new Entitlement(name + " · not paid",
                "The shop's plan is not paid, so bills can't be made until the plan is renewed. Everything else goes on as before.", false);
    }

    /// <summary>The shop's staff logins, as a list of {email, permissions}. The owner's call.</summary>
    public Task<ShopApiAnswer> StaffAsync() => SendAsync(HttpMethod.Get, "/api/account/staff", null, Token());

    /// <summary>Adds a staff login that may open what <paramref name="permissions"/> names.</summary>
    public Task<ShopApiAnswer> AddStaffAsync(string email, IEnumerable<string> permissions)
        => SendAsync(HttpMethod.Post, "/api/account/staff", new { email, permissions }, Token());

    public Task<ShopApiAnswer> RemoveStaffAsync(string email)
        => SendAsync(HttpMethod.Delete, "/api/account/staff/" + Uri.EscapeDataString(email), null, Token());

    private string Token() => ShopSessionStore.Read(_db)?.Token ?? "";

    private JsonObject? StoredPlan()
    {
        var text = _db.GetSetting(PlanKey);
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>The session an answer carries; null when it has none that reads.</summary>
    private static StoredSession? SessionIn(JsonNode? body)
    {
        try { return body?["session"]?.Deserialize<StoredSession>(ShopSessionStore.Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>A string member of an answer; null when missing or blank.</summary>
    private static string? Text(JsonNode? body, string key)
        => (body as JsonObject)?[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;

    /// <summary>One call to the account server. A refusal carries the server's own error when it sent one.</summary>
    private async Task<ShopApiAnswer> SendAsync(HttpMethod method, string path, object? body, string? token)
    {
        try
        {
            using var request = new HttpRequestMessage(method, AccountUrl + path);
            if (body != null) request.Content = JsonContent.Create(body);
            if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            JsonNode? json = null;
            try { json = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
            catch (JsonException) { }
            return response.IsSuccessStatusCode
                ? new ShopApiAnswer(true, null, json)
                : new ShopApiAnswer(false, Text(json, "error") ?? $"The account server said no ({(int)response.StatusCode}).", json,
                    SignedOut: response.StatusCode == System.Net.HttpStatusCode.Unauthorized);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ShopApiAnswer(false, "Could not reach the account server.", null);
        }
    }
}
