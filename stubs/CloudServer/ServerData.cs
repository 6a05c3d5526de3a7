/*
 * Stands in for the shop's server: the shops it keeps, in memory, by shop key. Each shop holds
 * every list its counters sent, row by sync id with the moment the server last changed it, its
 * firms (kept as the stores rows the counters read), each firm's running bill number, the shop's
 * settings, the counters it has heard from and its last uploaded backup. Every read and change of a
 * shop goes through Use, under that shop's lock.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace CloudServer;

/// <summary>The shops the stand-in keeps. One per server, held as a singleton.</summary>
public sealed class ServerData
{
    private readonly Dictionary<string, Shop> _shops = new(StringComparer.Ordinal);

    /// <summary>Makes a new shop with this name and one default firm, and returns its key.</summary>
    public string NewShop(string name)
    {
        var key = "shop_" + Guid.NewGuid().ToString("N");
        var shop = new Shop(name);
        shop.AddFirm(name, "gst", null, "INV-");
        lock (_shops) _shops[key] = shop;
        return key;
    }

    /// <summary>Whether a shop has this key.</summary>
    public bool HasShop(string key)
    {
        lock (_shops) return _shops.ContainsKey(key);
    }

    /// <summary>The shop's name as its settings have it, else the name it was made with; null for an unknown key.</summary>
    public string? ShopName(string key) => Find(key) is { } shop ? Use(shop, s => s.Name) : null;

    /// <summary>The shop with this key, or null.</summary>
    internal Shop? Find(string? key)
    {
        if (key is null) return null;
        lock (_shops) return _shops.GetValueOrDefault(key);
    }

    /// <summary>Runs <paramref name="what"/> on the shop with no other request touching it.</summary>
    internal static T Use<T>(Shop shop, Func<Shop, T> what)
    {
        lock (shop) return what(shop);
    }

    /// <summary>Unix seconds as the wire's text, as the counter writes it.</summary>
    internal static string Iso(long unixSeconds)
        => DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>The wire's text for a moment as unix seconds; null when there is none.</summary>
    internal static long? FromIso(string? iso)
        => DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at.ToUnixTimeSeconds()
            : null;
}

/// <summary>One shop on the stand-in.</summary>
internal sealed class Shop
{
    private readonly string _madeAs;

    public Shop(string name) => _madeAs = name;

    /// <summary>Every list, by list name, then by sync id: the row and when the server last changed it.</summary>
    public Dictionary<string, Dictionary<string, Kept>> Lists { get; } = new(StringComparer.Ordinal);

    /// <summary>The last bill number each firm gave, by firm id.</summary>
    public Dictionary<string, int> Series { get; } = new(StringComparer.Ordinal);

    /// <summary>The shop's settings: its details (shop.*) and the counters' shared ones (counter.*).</summary>
    public Dictionary<string, string> Settings { get; } = new(StringComparer.Ordinal);

    /// <summary>Every x-device-id the shop has been reached from.</summary>
    public HashSet<string> Devices { get; } = new(StringComparer.Ordinal);

    /// <summary>The last backup uploaded, as it came.</summary>
    public byte[]? Backup { get; set; }

    /// <summary>When anything in the lists last changed, in unix seconds.</summary>
    public long LastChange { get; private set; }

    public string Name => Settings.TryGetValue("shop.name", out var named) && !string.IsNullOrWhiteSpace(named) ? named.Trim() : _madeAs;

    /// <summary>A list's rows, made empty the first time it is asked for.</summary>
    public Dictionary<string, Kept> List(string name)
    {
        if (!Lists.TryGetValue(name, out var rows)) Lists[name] = rows = new Dictionary<string, Kept>(StringComparer.Ordinal);
        return rows;
    }

    /// <summary>Keeps a row under its sync id, marked as changed now.</summary>
    public void Keep(string list, string syncId, JsonObject row)
    {
        LastChange = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        List(list)[syncId] = new Kept(row, LastChange);
    }

    /// <summary>The firms, as stores rows, in their order.</summary>
    public List<JsonObject> Firms => List("stores").Values.Select(k => k.Row).OrderBy(f => (int?)f["sortOrder"] ?? 0).ToList();

    /// <summary>The firm bills go out under when they name none.</summary>
    public JsonObject DefaultFirm => Firms.First(f => (int?)f["isDefault"] == 1);

    /// <summary>Adds a firm; the first one a shop has is its default.</summary>
    public JsonObject AddFirm(string name, string kind, string? gstin, string prefix)
    {
        var id = Guid.NewGuid().ToString();
        var firm = new JsonObject
        {
            ["syncId"] = id,
            ["updatedAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["name"] = name,
            ["kind"] = kind,
            ["gstin"] = gstin,
            ["prefix"] = prefix,
            ["isDefault"] = List("stores").Count == 0 ? 1 : 0,
            ["isArchived"] = 0,
            ["sortOrder"] = List("stores").Count,
        };
        Keep("stores", id, firm);
        return firm;
    }

    /// <summary>The next bill number in a firm's series: its prefix and its running number, INV-0001.</summary>
    public string NextNumber(JsonObject firm)
    {
        var id = (string)firm["syncId"]!;
        var next = Series.GetValueOrDefault(id) + 1;
        Series[id] = next;
        return $"{(string?)firm["prefix"]}{next:D4}";
    }
}

/// <summary>A row as the server keeps it, and when the server last changed it (unix seconds).</summary>
internal sealed record Kept(JsonObject Row, long ChangedAt);
