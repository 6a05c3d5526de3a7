/*
 * Stands in for the shop's server: the routes the counter's books, bill numbers, backups, shop
 * settings and firms go through. Every request names its shop with x-shop-key (an unknown one is
 * refused with 401) and its counter with x-device-id. /api/sync keeps every pushed row by sync id
 * (a bill's or purchase's lines and moves come whole inside it, so they are replaced whole),
 * numbers each bill still wearing a #new- placeholder in its firm's series and each product whose
 * item number is missing or taken, and answers with every row changed after the request's since,
 * the numbers it gave, a highWaterMark and the billing block.
 */
using System.Text.Json.Nodes;

namespace CloudServer;

public static class SyncRoutes
{
    /// <summary>The lists a counter sends; stores are the server's own and only go down.</summary>
    private static readonly string[] Pushed =
        { "units", "categories", "parties", "products", "batches", "godowns", "expenses", "purchases", "adjustments", "sales", "payments" };

    /// <summary>The mark a bill's number carries until the server has numbered it.</summary>
    private const string Placeholder = "#new-";

    public static void Map(WebApplication app, ServerData data)
    {
        app.MapPost("/api/sync", (HttpRequest request) => ForShop(data, request, async shop =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            return ServerData.Use(shop, s => Results.Json(Sync(s, body)));
        }));

        app.MapPost("/api/sync/invoice-number", (HttpRequest request) => ForShop(data, request, async shop =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            var count = (int?)body?["count"] ?? 1;
            return ServerData.Use(shop, s =>
            {
                var numbers = new JsonArray();
                for (var i = 0; i < count; i++) numbers.Add(s.NextNumber(s.DefaultFirm));
                return Results.Json(new JsonObject { ["numbers"] = numbers });
            });
        }));

        app.MapGet("/api/shop", (HttpRequest request) => ForShop(data, request,
            shop => Task.FromResult(ServerData.Use(shop, s => Results.Json(new { name = s.Name })))));

        app.MapPost("/api/backup", (HttpRequest request) => ForShop(data, request, async shop =>
        {
            var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
            if (form?.Files["file"] is not { } file) return Refuse("No backup file came with that.");
            using var copy = new MemoryStream();
            await file.CopyToAsync(copy);
            return ServerData.Use(shop, s =>
            {
                s.Backup = copy.ToArray();
                return Results.Json(new { ok = true, bytes = s.Backup.Length });
            });
        }));

        app.MapGet("/api/web/settings/shop", (HttpRequest request) => ForShop(data, request,
            shop => Task.FromResult(ServerData.Use(shop, s => Results.Json(new { values = new Dictionary<string, string>(s.Settings) })))));

        app.MapPost("/api/web/settings/shop", (HttpRequest request) => ForShop(data, request, async shop =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            if (body?["values"] is not JsonObject values) return Refuse("Send the settings as values.");
            return ServerData.Use(shop, s =>
            {
                // An empty value is kept as empty: every counter reads it as the setting removed.
                foreach (var (key, value) in values) s.Settings[key] = value?.ToString() ?? "";
                // The first firm is made at sign-in, before the shop has a name; naming the shop names it.
                var first = s.DefaultFirm;
                if (string.IsNullOrWhiteSpace((string?)first["name"]) && s.Name.Length > 0)
                {
                    first["name"] = s.Name;
                    s.Keep("stores", (string)first["syncId"]!, first);
                }
                return Results.Json(new { values = new Dictionary<string, string>(s.Settings) });
            });
        }));

        app.MapGet("/api/web/firms", (HttpRequest request) => ForShop(data, request,
            shop => Task.FromResult(ServerData.Use(shop, s => Results.Json(new JsonArray(s.Firms.Select(f => (JsonNode?)Firm(f)).ToArray()))))));

        app.MapPost("/api/web/firms", (HttpRequest request) => ForShop(data, request, async shop =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var name = ((string?)body["name"])?.Trim() ?? "";
            var prefix = Prefix((string?)body["prefix"]);
            if (name.Length == 0) return Refuse("Type a name first.");
            if (prefix.Length < 3) return Refuse("A prefix is two letters or more.");
            var kind = string.Equals((string?)body["kind"], "NonGst", StringComparison.OrdinalIgnoreCase) ? "nonGst" : "gst";
            return ServerData.Use(shop, s =>
            {
                if (s.Firms.Count >= 5) return Refuse("Five firms is the most one shop can have.");
                if (s.Firms.Any(f => (string?)f["prefix"] == prefix)) return Refuse($"Another firm already numbers its bills {prefix}.");
                var gstin = ((string?)body["gstin"])?.Trim();
                return Results.Json(Firm(s.AddFirm(name, kind, string.IsNullOrEmpty(gstin) ? null : gstin, prefix)));
            });
        }));

        app.MapPost("/api/web/firms/{id}/prefix", (HttpRequest request, string id) => ForShop(data, request, async shop =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            var prefix = Prefix((string?)body?["prefix"]);
            if (prefix.Length < 3) return Refuse("A prefix is two letters or more.");
            return ServerData.Use(shop, s =>
            {
                if (s.List("stores").GetValueOrDefault(id) is not { } kept) return Results.Json(new { error = "That firm is not here." }, statusCode: 404);
                if (s.Firms.Any(f => (string?)f["prefix"] == prefix && (string?)f["syncId"] != id))
                    return Refuse($"Another firm already numbers its bills {prefix}.");
                var firm = (JsonObject)kept.Row.DeepClone();
                firm["prefix"] = prefix;
                firm["updatedAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                s.Keep("stores", id, firm);
                return Results.Json(new { prefix });
            });
        }));
    }

    /// <summary>
    /// Takes what a counter pushed and answers it: keeps every row, numbers the new bills and the
    /// products whose item number is missing or taken, then sends back every row changed after since.
    /// </summary>
    private static JsonObject Sync(Shop shop, JsonObject body)
    {
        var invoices = new JsonObject();
        var items = new JsonObject();
        foreach (var list in Pushed)
        {
            if (body[list] is not JsonArray rows) continue;
            foreach (var row in rows.OfType<JsonObject>().Select(r => (JsonObject)r.DeepClone()))
            {
                if ((string?)row["syncId"] is not { Length: > 0 } syncId) continue;
                if (list == "sales" && ((string?)row["invoiceNo"] ?? Placeholder).StartsWith(Placeholder, StringComparison.Ordinal))
                {
                    // A bill the server already numbered keeps its number when it comes again.
                    var held = (string?)shop.List("sales").GetValueOrDefault(syncId)?.Row["invoiceNo"];
                    var number = held is not null && !held.StartsWith(Placeholder, StringComparison.Ordinal)
                        ? held
                        : shop.NextNumber(FirmOf(shop, (string?)row["storeSyncId"]));
                    row["invoiceNo"] = number;
                    invoices[syncId] = number;
                }
                if (list == "products")
                {
                    var others = shop.List("products").Where(p => p.Key != syncId).Select(p => (int?)p.Value.Row["itemNo"] ?? 0).ToList();
                    var itemNo = (int?)row["itemNo"] ?? 0;
                    if (itemNo <= 0 || others.Contains(itemNo)) itemNo = others.DefaultIfEmpty(0).Max() + 1;
                    row["itemNo"] = itemNo;
                    items[syncId] = itemNo;
                }
                shop.Keep(list, syncId, row);
            }
        }

        var since = ServerData.FromIso((string?)body["since"]);
        var answer = new JsonObject();
        foreach (var (list, rows) in shop.Lists)
        {
            answer[list] = new JsonArray(rows.Values
                .Where(k => since is null || k.ChangedAt > since)
                .Select(k => (JsonNode?)k.Row.DeepClone()).ToArray());
        }
        answer["numbers"] = new JsonObject { ["invoices"] = invoices, ["items"] = items };
        answer["highWaterMark"] = ServerData.Iso(Math.Max(shop.LastChange, 1));
        answer["billing"] = new JsonObject
        {
            ["mode"] = "server",
            ["numberPrefix"] = (string?)shop.DefaultFirm["prefix"],
            ["deviceCount"] = shop.Devices.Count,
        };
        return answer;
    }

    /// <summary>The firm a bill names, else the default one.</summary>
    private static JsonObject FirmOf(Shop shop, string? storeSyncId)
        => storeSyncId is not null && shop.List("stores").GetValueOrDefault(storeSyncId) is { } firm ? firm.Row : shop.DefaultFirm;

    /// <summary>A stores row as the firm screens read it.</summary>
    private static JsonObject Firm(JsonObject row) => new()
    {
        ["id"] = (string?)row["syncId"],
        ["name"] = (string?)row["name"],
        ["kind"] = (string?)row["kind"] == "nonGst" ? "NonGst" : "Gst",
        ["prefix"] = (string?)row["prefix"],
        ["gstin"] = (string?)row["gstin"],
        // The server does not know which firm a counter bills as; the default is the one it uses.
        ["isCurrent"] = (int?)row["isDefault"] == 1,
        ["isDefault"] = (int?)row["isDefault"] == 1,
    };

    /// <summary>A prefix as bills wear it: upper case, ending in a dash, so INV becomes INV-.</summary>
    private static string Prefix(string? typed)
    {
        var clean = (typed ?? "").Trim().Trim('-').ToUpperInvariant();
        return clean.Length == 0 ? "" : clean + "-";
    }

    /// <summary>Runs a route for the shop the request names, or refuses a key the server does not know.</summary>
    private static async Task<IResult> ForShop(ServerData data, HttpRequest request, Func<Shop, Task<IResult>> route)
    {
        if (data.Find(request.Headers["x-shop-key"].FirstOrDefault()) is not { } shop)
            return Results.Json(new { error = "This shop is not known to the server. Sign in again." }, statusCode: 401);
        var device = request.Headers["x-device-id"].FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(device)) ServerData.Use(shop, s => s.Devices.Add(device));
        return await route(shop);
    }

    private static IResult Refuse(string why) => Results.Json(new { error = why }, statusCode: 400);
}
