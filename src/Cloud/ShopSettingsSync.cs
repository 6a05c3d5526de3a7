/*
 * Keeps the listed shop settings and the shop's details the same on every counter, through one
 * server route. Wire makes Send the database's setting gate. Each write of a listed key is posted
 * under the counter. prefix and blocks for up to Wait, throwing NotSavedException when the server
 * is slow or refuses. PullAsync reads the same route back: it updates the shops row from the
 * shop.* values and writes or deletes each listed key locally. SaveProfileAsync posts the shop.*
 * values, or hands them to ProfileSender when a test sets it.
 */
using System.Text.Json.Nodes;
using IxroVio.Data;
using IxroVio.Services.Activation;

namespace IxroVio.Cloud;

/// <summary>
/// The shop's own settings, on the same cloud server as its numbers.
///
/// One list holds them for every counter of the shop: the counter reads and writes them through the server's shop settings route, each under the <c>counter.</c> prefix.
/// </summary>
internal static class ShopSettingsSync
{
    /// <summary>The only settings the counter sends anywhere (not theme or the like).</summary>
    internal static readonly HashSet<string> Keys = new(StringComparer.Ordinal)
    {
        "tax_on_v1", "tax_mode_v1", "tax_default_rate_pct_v1", "desktop_tax_rate_options_v1",
        "pricing_mode_v1", "mode_v1", "desktop_godown_enabled_v1", "batch_tracking_v1",
        "bill_footer_line_v1", "upi_id_v1", "desktop_round_off_v1", "hidden_product_fields_v1", "enabled_units_v1",
    };

    /// <summary>The prefix the counter's settings carry on the server.</summary>
    private const string Space = "counter.";

    /// <summary>
    /// A settable static, not a constant, so every Send uses whatever value it holds at the time.
    /// </summary>
    internal static TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>Lights the gate: every named setting the counter stores now reaches the server.</summary>
    internal static void Wire(AppDatabase db, ShopApiClient api) => db.ShopSettingGate = (key, value) => Send(api, key, value);

    internal static void Send(ShopApiClient api, string key, string value)
    {
        // Any other key returns without contacting the server and without throwing.
        if (!Keys.Contains(key)) return;
        // Run on a worker thread and waited on, as CloudCounter's saves are. A null value goes up
        // as empty, which PullAsync on every counter reads as the setting being removed.
        var task = Task.Run(() => api.PostAsync("/api/web/settings/shop", new { values = new Dictionary<string, string> { [Space + key] = value ?? string.Empty } }));
        // A timeout counts as unreachable; the post itself is not cancelled.
        if (!task.Wait(Wait))
            throw new NotSavedException("Internet not connected — the setting was not changed. Try again when the line is back.", offline: true);
        if (!task.Result.Ok)
            throw new NotSavedException(task.Result.Error ?? "The server would not take that setting, and nothing was changed.", offline: false);
    }

    /// <summary>Reads every shared per-shop setting and writes whatever the server has into this laptop's own settings - an empty server value deletes the counter's row, so the next read falls back to its own default. Returns false without touching anything when the server was not reached or sent no values.</summary>
    internal static async Task<bool> PullAsync(AppDatabase db, ShopApiClient api)
    {
        var answer = await api.GetAsync("/api/web/settings/shop");
        // An unreachable server, a refusal, or a body without a values object all return false
        // before anything is written.
        if (!answer.Ok || answer.Body?["values"] is not JsonObject values) return false;

        // The shop's own name, owner and address live on the shops row, not in app_settings.
        if (Str(values, "shop.name") is { } name && !string.IsNullOrWhiteSpace(name))
        {
            var shops = new ShopRepository(db);
            var mine = shops.Get();
            // Id 0 and trimmed name; a blank GSTIN becomes null, and any other missing field
            // becomes empty.
            var theirs = new Shop(0, name.Trim(), Str(values, "shop.owner") ?? string.Empty, Str(values, "shop.phone") ?? string.Empty, Str(values, "shop.email") ?? string.Empty, Str(values, "shop.address") ?? string.Empty, string.IsNullOrWhiteSpace(Str(values, "shop.gstin")) ? null : Str(values, "shop.gstin"));
            // The ids are made equal before the record comparison, so only the details decide
            // whether to save. Example: the server sends "  Corner Store  ", which trims to
            // "Corner Store", and an identical local row means no write.
            if (theirs with { Id = mine.Id } != mine) shops.Save(theirs);
        }

        foreach (var key in Keys)
        {
            // Only the listed keys are read, so other counter. values on the server are ignored.
            var value = values[Space + key]?.GetValue<string>();
            if (value == null) continue; // Never set on the server: this laptop keeps its own value rather than being blanked.
            if (value.Length == 0)
            {
                // Removed on the server: the row goes here too, so the setting falls back to its default.
                using var remove = db.Command("DELETE FROM app_settings WHERE key = $key");
                remove.Parameters.AddWithValue("$key", key);
                remove.ExecuteNonQuery();
            }
            else db.WriteSettingQuietly(key, value);
        }

        return true;
    }

    /// <summary>Saves the shop's own details as one write, through the shop's own route. Tests substitute this to keep the HTTP layer out of a save's own path. Null falls through to the API call.</summary>
    internal static Func<Shop, Task<string>> ProfileSender { get; set; }

    /// <summary>Returns null when the server has the details, and the reason when it would not take them.</summary>
    internal static async Task<string> SaveProfileAsync(ShopApiClient api, Shop shop)
    {
        // When a sender is set, the HTTP route is never called.
        if (ProfileSender != null) return await ProfileSender(shop);
        var answer = await api.PostAsync("/api/web/settings/shop", new
        {
            values = new Dictionary<string, string>
            {
                ["shop.name"] = shop.Name.Trim(),
                ["shop.owner"] = shop.OwnerName.Trim(),
                ["shop.phone"] = shop.Phone.Trim(),
                ["shop.email"] = shop.Email.Trim(),
                ["shop.address"] = shop.Address.Trim(),
                ["shop.gstin"] = shop.Gstin?.Trim() ?? string.Empty,
            },
        });
        // The server's own error is preferred over the fixed message.
        return answer.Ok ? null : answer.Error ?? "The server would not take those details.";
    }

    /// <summary>
    /// A missing key gives null.
    /// </summary>
    private static string Str(JsonObject o, string key) => o[key]?.GetValue<string>();
}
