/*
 * Connects the till to a shop's cloud server and carries every exchange with it: checking a key,
 * joining and leaving, drawing bill numbers, one-round-trip syncs and whole-database backups.
 * Connection state lives only in two settings rows, so every call rereads them and refuses without
 * touching the network when either is blank. SyncAsync drives the main path: it numbers held bills
 * through TakeInvoiceNumbersAsync, collects local changes since the stored waterline (or the last
 * collection, when earlier), posts them through ExchangeAsync, applies the reply, then stores the
 * billing mode and the new waterline.
 * All requests share one HttpClient and carry the shop key, and most carry the device letter too.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using IxroVio.Data;

namespace IxroVio.Services.Sync;

/// <summary>
/// Talks to this shop's Lorrevan Cloud server: syncs the shop's *data* with it, takes bill numbers from the
/// shop's own series, and backs the whole database up to it.
///
/// The sync is one round trip: this computer writes up what has changed since it last synced, reads back
/// what the other computers and the server itself have changed since then, and gets told the new waterline
/// to start from next time (see <see cref="SyncSerializer"/> and <see cref="SyncApplier"/>).
///
/// A shop not yet connected ("guest") gets a refusal from every call here instead of a network request.
/// </summary>
public sealed class CloudClient : IDisposable
{
    /// <summary>Carries the shop's own token ("key") -- the credential every cloud call is scoped by.</summary>
    private const string ShopKeyHeader = "x-shop-key";

    /// <summary>This computer's own letter, so the server can tell the shop's computers apart.</summary>
    private const string DeviceHeader = "x-device-id";

    /// <summary>
    /// Settings store that holds the address, key, device letter and waterlines; this class caches
    /// none of them and reads each afresh on every call.
    /// </summary>
    private readonly AppDatabase _db;

    /// <summary>
    /// One HttpClient reused by every request and disposed with this client; shorter per-call
    /// deadlines are layered on with linked tokens instead of changing this timeout.
    /// </summary>
    private readonly HttpClient _http;

    public CloudClient(AppDatabase db)
    {
        _db = db;
        /* A whole-database backup can be megabytes; give the upload the room it needs (a sync is tiny). */
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    }

    /// <summary>What the server said when it refused something -- worth more to the person than a status code.</summary>
    private static string Complaint(JsonNode? body, HttpStatusCode status, string what)
        => body?["error"]?.GetValue<string>() ?? body?["detail"]?.GetValue<string>() ?? $"{what} ({(int)status}).";

    /// <summary>Where this computer says its cloud lives. Blank until it has been connected to one.</summary>
    public string BaseUrl => Blank(_db.GetSetting("cloud_base_url_v1"));

    /// <summary>The shop's own key, which is everything that proves it is that shop here.</summary>
    public string ShopKey => Blank(_db.GetSetting("cloud_shop_key_v1"));

    /// <summary>Whether this computer is a member of a shop on a cloud at all ("connected" rather than "guest").</summary>
    public bool IsConnected => BaseUrl is not null && ShopKey is not null;

    /// <summary>
    /// Turns null, empty or whitespace-only settings into null and trims the rest, so callers need
    /// one null test for "not set"; e.g. "  " gives null and " abc " gives "abc".
    /// </summary>
    private static string? Blank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Tidies what someone typed into the join screen into a web address we'd trust to call: trims it, drops
    /// trailing slashes, and gives an address typed without a scheme the secure https:// one.
    /// </summary>
    public static string NormaliseAddress(string address)
    {
        // Spaces are trimmed before slashes, so an entry ending in a slash and then a space still
        // loses the slash.
        string a = address.Trim().TrimEnd('/');
        if (a.Length == 0) return a;
        if (!a.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !a.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            a = "https://" + a;
        return a;
    }

    /// <summary>
    /// Asks a server what shop a key belongs to, without joining anything -- nothing is saved. This is what
    /// lets the join screen show the shop's name before anyone commits, so a typo in the key never strands a
    /// computer against somebody else's shop.
    /// </summary>
    public async Task<(bool Ok, string? Name, string? Error)> ProbeAsync(
        string baseUrl, string shopKey, CancellationToken cancellationToken = default)
    {
        try
        {
            // The address is normalised only for this request; nothing is saved, since only
            // Connect writes the settings.
            using var request = new HttpRequestMessage(HttpMethod.Get, NormaliseAddress(baseUrl) + "/api/shop");
            request.Headers.TryAddWithoutValidation(ShopKeyHeader, shopKey.Trim());
            using var response = await _http.SendAsync(request, cancellationToken);
            // The body is read whether or not the call succeeded: a success supplies the shop
            // name, a refusal supplies the server's error text.
            JsonObject? body = await ReadJsonAsync(response, cancellationToken);
            return response.IsSuccessStatusCode
                ? (true, body?["name"]?.GetValue<string>(), null)
                : (false, null, Complaint(body, response.StatusCode, "The server answered"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only transport failures and timeouts become this message; any other exception
            // reaches the caller.
            return (false, null, "Could not reach the cloud server.");
        }
    }

    /// <summary>
    /// Resumes the bill-number run for this computer's invoice prefix (or its device letter followed by a dash,
    /// when no prefix is set), after a sync has brought in changes from elsewhere.
    /// </summary>
    private void ResumeTheRun()
    {
        // Falls back to device letter "A" when none is set, the same default the request headers
        // use.
        string deviceLetter = Blank(_db.GetSetting("device_letter_v1")) ?? "A";
        // With no invoice prefix set, device letter B gives the run "B-".
        string prefix = Blank(_db.GetSetting("invoice_prefix_v1")) ?? deviceLetter + "-";
        new SaleRepository(_db, null).ResumeRunFor(prefix);
    }

    /// <summary>
    /// Takes <paramref name="count"/> bill numbers off the shop's own series on the server. The server owns the
    /// counter, so every number it hands out is free everywhere. Whatever does not come back (no connection, a
    /// refusal, a timeout) comes back as an empty list, and the caller decides what to do without one.
    /// </summary>
    public async Task<IReadOnlyList<string>> TakeInvoiceNumbersAsync(int count, CancellationToken cancellationToken = default)
    {
        // The settings are read once into locals, so the check and the request use the same
        // address and key.
        string? baseUrl = BaseUrl;
        string? shopKey = ShopKey;
        if (baseUrl is null || shopKey is null)
            return Array.Empty<string>();

        try
        {
            // The body is built by hand as {"count":n}; count is an int, so it needs no escaping.
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/sync/invoice-number")
            {
                Content = new StringContent($"{{\"count\":{count}}}", Encoding.UTF8, "application/json")
            };
            request.Headers.TryAddWithoutValidation(ShopKeyHeader, shopKey);
            request.Headers.TryAddWithoutValidation(
                DeviceHeader, Blank(_db.GetSetting("device_letter_v1")) ?? "A");

            /* A few seconds is more than the call needs, and far less than the human standing at the till. */
            using var cutOff = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source cancels after six seconds or when the caller cancels, whichever
            // comes first, and that cancellation lands in the catch below as an empty list.
            cutOff.CancelAfter(TimeSpan.FromSeconds(6));

            using var response = await _http.SendAsync(request, cutOff.Token);
            JsonObject? body = await ReadJsonAsync(response, cutOff.Token);
            if (!response.IsSuccessStatusCode)
            {
                App.Log("Taking a bill number: " + Complaint(body, response.StatusCode, "the server refused"));
                return Array.Empty<string>();
            }

            // A successful reply without a numbers array counts as no numbers rather than an
            // error.
            if (body?["numbers"] is not JsonArray numbers)
                return Array.Empty<string>();

            // Null and blank entries are dropped, so the list can hold fewer than count numbers; a
            // non-string entry throws and is caught below, which yields an empty list.
            return numbers
                .Select(node => node?.GetValue<string>())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n!)
                .ToList();
        }
        catch (Exception ex)
        {
            // Unlike the other calls, this catches every exception, so asking for a bill number
            // never throws to the till.
            App.Log("Taking a bill number from the server", ex);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Files away what the server says about per-client billing, so every screen that draws a bill number can
    /// read it without another round trip.
    /// </summary>
    private void RememberBillingMode(JsonNode? billing)
    {
        // Anything but a JSON object, a missing billing key included, leaves the stored settings
        // as they are.
        if (billing is not JsonObject block) return;

        /* Only overwrite once the server has actually spoken: an older server sends no mode here, and what is
           already stored must stand until it does. */
        string? mode = block["mode"]?.GetValue<string>();
        if (mode is null || mode.Length <= 0) return;

        // Once a mode is present all three settings are rewritten together, so a missing prefix is
        // stored as empty and a missing device count as 0 rather than keeping the old values.
        _db.SetSetting("billing_mode_v1", mode);
        _db.SetSetting("server_number_prefix_v1", block["numberPrefix"]?.GetValue<string>() ?? string.Empty);
        // Invariant culture keeps the stored count readable whatever the machine's regional
        // settings.
        _db.SetSetting("billing_device_count_v1", (block["deviceCount"]?.GetValue<int>() ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Saves the normalised address and trimmed key without contacting the server; ProbeAsync is
    /// the check that comes first.
    /// </summary>
    public void Connect(string baseUrl, string shopKey)
    {
        _db.SetSetting("cloud_base_url_v1", NormaliseAddress(baseUrl));
        _db.SetSetting("cloud_shop_key_v1", shopKey.Trim());
    }

    public void Disconnect()
    {
        // Blank values read back as null through Blank, which is all IsConnected needs to report
        // the computer as a guest again.
        _db.SetSetting("cloud_base_url_v1", "");
        _db.SetSetting("cloud_shop_key_v1", "");
    }

    /// <summary>
    /// Sends precisely the shapes this client built and reads back precisely what the server answered. The
    /// methods that ride below it only choose what goes in the envelope and how the answer is acted upon --
    /// so what this returns, whenever it could be a sync envelope at all, drops straight into
    /// <see cref="SyncApplier"/>.
    /// </summary>
    internal async Task<(bool Ok, JsonObject? Body, string? Error, bool Unreachable)> ExchangeAsync(
        JsonObject outgoing,
        CancellationToken cancellationToken = default)
    {
        string? baseUrl = BaseUrl;
        string? shopKey = ShopKey;
        if (baseUrl is null || shopKey is null)
            return (false, null, "This computer is not connected to your shop on the server.", true);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/sync")
            {
                Content = new StringContent(outgoing.ToJsonString(), Encoding.UTF8, "application/json")
            };
            request.Headers.TryAddWithoutValidation(ShopKeyHeader, shopKey);
            request.Headers.TryAddWithoutValidation(
                DeviceHeader, Blank(_db.GetSetting("device_letter_v1")) ?? "A");
            // No extra deadline here; a sync is bound only by the caller's token and the client's
            // five-minute timeout.
            using var response = await _http.SendAsync(request, cancellationToken);
            JsonObject? body = await ReadJsonAsync(response, cancellationToken);
            // A refusal still returns the parsed body with the complaint, and Unreachable stays false
            // because the server was reached.
            if (!response.IsSuccessStatusCode)
                return (false, body, Complaint(body, response.StatusCode, "Sync failed"), false);
            // A success with an empty or non-object body is treated as a failure, so a caller that
            // sees Ok can rely on Body not being null.
            return body is null
                ? (false, null, "The server sent nothing back.", false)
                : (true, body, null, false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Unreachable is true both here and when the computer is not connected, meaning no answer
            // from the server exists.
            return (false, null, "Could not reach the cloud server.", true);
        }
    }

    /// <summary>
    /// Writes up what this computer has changed, brings back what the rest of the shop has, and moves the
    /// waterline. Safe for the scheduler to call blind -- a guest computer, or one the server refuses,
    /// reports it as a failure.
    /// </summary>
    public async Task<CloudOutcome> SyncAsync(CancellationToken cancellationToken = default)
    {
        string? baseUrl = BaseUrl;
        string? shopKey = ShopKey;
        if (baseUrl is null || shopKey is null)
            return CloudOutcome.Failed("This computer is not connected to the cloud yet.");

        // The waterline is kept as the server's own text for the request and turned into a tick
        // only for collecting local rows; before the first sync it is null. Local rows are
        // collected from a second before the last sync's collection when that is earlier: a row
        // saved while that sync was on the wire is older than the waterline its answer brought.
        string? since = Blank(_db.GetSetting("last_pulled_at_v1"));
        long? sinceTick = SyncSerializer.FromIso(since);
        if (sinceTick is { } mark && SyncSerializer.FromIso(Blank(_db.GetSetting("last_pushed_at_v1"))) is { } collected)
            sinceTick = Math.Min(mark, collected - 1);

        /* Held bills are given their numbers from the shop's own counter before the changes are collected,
           so they go up already numbered. */
        await new SaleRepository(_db, n => TakeInvoiceNumbersAsync(n, cancellationToken)).NumberTheHeldBillsAsync();

        // Collect runs after held bills are numbered, so those bills go up with their numbers
        // already set.
        var collectedAt = DateTime.UtcNow;
        JsonObject local = new SyncSerializer(_db).Collect(sinceTick);
        // Rows are counted before "since" is added, though only arrays count anyway.
        int pushed = CountRows(local);
        // The server gets back the waterline exactly as it issued it, not the converted tick.
        local["since"] = since;

        var result = await ExchangeAsync(local, cancellationToken);
        // On failure nothing is applied and neither timestamp moves, so the next sync collects and
        // sends the same changes again.
        if (!result.Ok) return CloudOutcome.Failed(result.Error!);

        // Changes are applied before the waterline moves, so if applying throws, the old waterline
        // stands and the same changes are pulled again next time.
        int applied = new SyncApplier(_db).Apply(result.Body!);
        RememberBillingMode(result.Body!["billing"]);
        // The number run is resumed only when something arrived; a sync that applied 0 rows skips
        // it.
        if (applied > 0) ResumeTheRun();

        string? watermark = result.Body!["highWaterMark"]?.GetValue<string>();
        // A reply without highWaterMark keeps the previous waterline instead of clearing it.
        if (!string.IsNullOrEmpty(watermark))
            _db.SetSetting("last_pulled_at_v1", watermark);
        // The push time is when its changes were collected, in UTC in round-trip "O" format.
        _db.SetSetting("last_pushed_at_v1", collectedAt.ToString("O"));

        return CloudOutcome.Success(pushed, applied);
    }

    /// <summary>
    /// Uploads a copy of the whole shop's database to the cloud: the online twin of the folder export.
    /// </summary>
    public async Task<(bool Ok, string? Error)> UploadBackupAsync(CancellationToken cancellationToken = default)
    {
        string? baseUrl = BaseUrl;
        string? shopKey = ShopKey;
        if (baseUrl is null || shopKey is null)
            return (false, "This computer is not connected to the cloud yet.");

        /* The export is written to the temp folder and uploaded from there. */
        string temp = Path.Combine(
            Path.GetTempPath(),
            new BackupService(_db).SuggestedName);
        // Export returns an error message, or null on success; a failed export returns before any
        // upload is tried.
        string? exportError = new BackupService(_db).Export(temp, true);
        if (exportError is not null) return (false, exportError);

        try
        {
            using var content = new MultipartFormDataContent();
            // The whole file is read into memory and sent in one request, which the client's
            // five-minute timeout allows for.
            var part = new ByteArrayContent(await File.ReadAllBytesAsync(temp, cancellationToken));
            part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // Sent as the form field "file" under the export's own file name.
            content.Add(part, "file", Path.GetFileName(temp));
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/backup") { Content = content };
            request.Headers.TryAddWithoutValidation(ShopKeyHeader, shopKey);
            request.Headers.TryAddWithoutValidation(
                DeviceHeader, Blank(_db.GetSetting("device_letter_v1")) ?? "A");
            using var response = await _http.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // The body is read only on a refusal, to recover the server's error text.
                JsonObject? body = await ReadJsonAsync(response, cancellationToken);
                return (false, Complaint(body, response.StatusCode, "Backup failed"));
            }
            return (true, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, "Could not reach the cloud server.");
        }
        finally
        {
            /* The cloud copy is all that is kept of this file, so the temp copy must not be left behind. */
            try { if (File.Exists(temp)) File.Delete(temp); } catch { /* ignored */ }
        }
    }

    /// <summary>
    /// Any read or parse failure, or JSON that is not an object (an array, say), comes back as
    /// null, so callers treat it like an empty reply.
    /// </summary>
    private static async Task<JsonObject?> ReadJsonAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            return string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body) as JsonObject;
        }
        catch
        {
            return null;
        }
    }

    private static int CountRows(JsonObject payload)
    {
        int n = 0;
        // Counts elements of top-level arrays only; e.g. a payload holding arrays of 3 and 2 rows
        // plus string fields gives 5.
        foreach (var property in payload)
            if (property.Value is JsonArray array) n += array.Count;
        return n;
    }

    public void Dispose() => _http.Dispose();
}
