/*
 * Turns the books into the rows the server keeps. Every synced table is described once here, as
 * the list it travels in and its columns in a fixed order, so the same row always comes out as the
 * same JSON text (SameSave and CloudBooks compare rows as text). A row is keyed by syncId, its
 * fields are the camelCase of its columns, and a column that names another row by local id goes as
 * that row's sync id instead (category_id as categorySyncId). Sales and purchases carry their lines
 * and their stock moves nested as items and moves; moves of no bill or purchase go in adjustments.
 * SyncApplier reads the same descriptions to write the rows back.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using IxroVio.Data;
using Microsoft.Data.Sqlite;

namespace IxroVio.Services.Sync;

/// <summary>
/// What has changed in the books since a moment, as the lists the server takes.
/// </summary>
public sealed class SyncSerializer
{
    /// <summary>
    /// One column of a synced table: the field it goes by, and for a column holding another row's
    /// local id, the table that row is in. Needed marks a reference the row cannot stand without.
    /// </summary>
    internal sealed record Field(string Column, string Name, string? Points, bool Needed);

    /// <summary>
    /// A synced table: the list its rows travel in, its columns in wire order, and for a bill or a
    /// purchase the lists nested in each row.
    /// </summary>
    internal sealed record Table(string List, string Name, Field[] Fields)
    {
        /// <summary>Its lines (items) and its stock moves (moves), for sales and purchases.</summary>
        internal Nested? Children { get; init; }
    }

    /// <summary>
    /// What a bill or purchase holds: its lines, tied by a column of their own, and its stock moves,
    /// tied by ref_table and ref_id.
    /// </summary>
    internal sealed record Nested(Table Items, string ItemParent, Table Moves);

    /// <summary>A bill's lines and a purchase's lines have the same columns.</summary>
    private const string LineColumns =
        "sync_id device_id updated_at product_id>products description qty unit_id>units qty_base rate discount_amount tax_rate_pct tax_amount line_total sort_order";

    private static readonly Table Lines = Describe("items", "sale_items", LineColumns);

    private static readonly Table PurchaseLines = Describe("items", "purchase_items", LineColumns);

    /// <summary>The stock ledger. ref_id is not a field: it is the bill or purchase the move is nested in.</summary>
    internal static readonly Table Moves = Describe("adjustments", "stock_moves",
        "sync_id device_id updated_at product_id>products! qty_base kind ref_table rate notes occurred_at batch_id>stock_batches godown_id>godowns");

    internal static readonly Table Units = Describe("units", "units",
        "sync_id device_id updated_at code name base_unit_id>units factor is_system is_archived sort_order");
    internal static readonly Table Categories = Describe("categories", "categories",
        "sync_id device_id updated_at name kind icon_emoji is_archived sort_order direction");
    internal static readonly Table Parties = Describe("parties", "parties",
        "sync_id device_id updated_at name kind phone address gstin is_archived");
    internal static readonly Table Products = Describe("products", "products",
        "sync_id device_id updated_at name item_no sku barcode icon_emoji rack mrp pack_size hsn category_id>categories unit_id>units! " +
        "sale_price purchase_price tax_rate_pct track_stock low_stock_alert expiry_date mfg_date is_archived");
    internal static readonly Table Batches = Describe("batches", "stock_batches",
        "sync_id device_id updated_at product_id>products! batch_no expiry_date mfg_date purchase_rate created_at");
    internal static readonly Table Godowns = Describe("godowns", "godowns",
        "sync_id device_id updated_at name is_archived created_at");
    internal static readonly Table Expenses = Describe("expenses", "expenses",
        "sync_id device_id updated_at occurred_at category_id>categories party_id>parties amount payment_mode note direction");
    internal static readonly Table Purchases = Describe("purchases", "purchases",
        "sync_id device_id updated_at bill_no party_id>parties occurred_at subtotal discount_amount tax_amount total paid_amount " +
        "payment_mode status note store_sync_id godown_id>godowns") with { Children = new Nested(PurchaseLines, "purchase_id", Moves) };
    internal static readonly Table Sales = Describe("sales", "sales",
        "sync_id device_id updated_at invoice_no party_id>parties occurred_at subtotal discount_amount tax_amount round_off total " +
        "paid_amount payment_mode status note store_sync_id number_pending") with { Children = new Nested(Lines, "sale_id", Moves) };
    internal static readonly Table Payments = Describe("payments", "payments",
        "sync_id device_id updated_at sale_id>sales party_id>parties amount payment_mode occurred_at note");

    /// <summary>The shop's firms. They only come from the server; this counter never sends them.</summary>
    internal static readonly Table Stores = Describe("stores", "stores",
        "sync_id updated_at name kind gstin prefix is_default is_archived sort_order");

    /// <summary>Every list a push sends, in the order it sends them.</summary>
    internal static readonly Table[] Sent =
        { Units, Categories, Parties, Products, Batches, Godowns, Expenses, Purchases, Moves, Sales, Payments };

    private readonly AppDatabase _db;

    public SyncSerializer(AppDatabase db) => _db = db;

    /// <summary>
    /// Every row changed after <paramref name="since"/> (unix seconds; null gives every row), one
    /// list per table, and highWaterMark: the latest change among them. A bill or purchase whose
    /// line or stock move changed comes whole, with all its lines and moves.
    /// </summary>
    public JsonObject Collect(long? since)
    {
        var payload = new JsonObject();
        long latest = since ?? 0;
        foreach (var table in Sent)
        {
            var rows = new JsonArray();
            foreach (var row in Read(table, Changed(table, since), cmd => cmd.Parameters.AddWithValue("$since", since ?? 0)))
            {
                latest = Math.Max(latest, row["updatedAt"]?.GetValue<long>() ?? 0);
                rows.Add(row);
            }
            payload[table.List] = rows;
        }

        payload["highWaterMark"] = latest > 0 ? Iso(latest) : null;
        return payload;
    }

    /// <summary>Which rows of a table count as changed after since; with none, every row does.</summary>
    private static string Changed(Table table, long? since)
    {
        var changed = since is null ? "1 = 1" : "t.updated_at > $since";
        if (since is not null && table.Children is { } nested)
        {
            // A changed line or move brings its parent, since the parent goes up with all of them.
            changed += $" OR EXISTS (SELECT 1 FROM {nested.Items.Name} c WHERE c.{nested.ItemParent} = t.id AND c.updated_at > $since)" +
                       $" OR EXISTS (SELECT 1 FROM stock_moves m WHERE m.ref_table = '{table.Name}' AND m.ref_id = t.id AND m.updated_at > $since)";
        }
        // A move that belongs to a bill or a purchase travels inside it.
        return ReferenceEquals(table, Moves)
            ? $"({changed}) AND NOT (COALESCE(t.ref_table, '') IN ('sales', 'purchases') AND t.ref_id IS NOT NULL)"
            : changed;
    }

    /// <summary>The row this book holds under a sync id, built as Collect builds it; null when there is none.</summary>
    internal JsonObject? Held(Table table, string syncId)
        => Read(table, "t.sync_id = $sync", cmd => cmd.Parameters.AddWithValue("$sync", syncId)).FirstOrDefault();

    /// <summary>The rows of one table that match the filter, oldest first, each with its nested lists.</summary>
    private List<JsonObject> Read(Table table, string where, Action<SqliteCommand> bind)
    {
        var found = new List<(long id, JsonObject row)>();
        using (var cmd = _db.Command($"SELECT t.id, {Columns(table)} FROM {table.Name} t WHERE {where} ORDER BY t.id"))
        {
            bind(cmd);
            using var r = cmd.ExecuteReader();
            while (r.Read()) found.Add((r.GetInt64(0), Row(table, r)));
        }

        if (table.Children is { } nested)
        {
            foreach (var (id, row) in found)
            {
                row["items"] = Children(nested.Items, $"t.{nested.ItemParent} = $parent ORDER BY t.sort_order, t.id", id);
                row["moves"] = Children(nested.Moves, $"t.ref_table = '{table.Name}' AND t.ref_id = $parent ORDER BY t.id", id);
            }
        }
        return found.Select(f => f.row).ToList();
    }

    /// <summary>The lines or moves of one parent, in the order <paramref name="whereAndOrder"/> gives.</summary>
    private JsonArray Children(Table table, string whereAndOrder, long parent)
    {
        var rows = new JsonArray();
        using var cmd = _db.Command($"SELECT t.id, {Columns(table)} FROM {table.Name} t WHERE {whereAndOrder}");
        cmd.Parameters.AddWithValue("$parent", parent);
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(Row(table, r));
        return rows;
    }

    /// <summary>The select list: plain columns as they are, references as the sync id of the row they name.</summary>
    private static string Columns(Table table) => string.Join(", ", table.Fields.Select(f => f.Points is null
        ? "t." + f.Column
        : $"(SELECT x.sync_id FROM {f.Points} x WHERE x.id = t.{f.Column})"));

    /// <summary>One row as it goes on the wire, fields in the table's order; the reader's first column is the id.</summary>
    private static JsonObject Row(Table table, SqliteDataReader r)
    {
        var row = new JsonObject();
        for (var i = 0; i < table.Fields.Length; i++)
        {
            row[table.Fields[i].Name] = r.GetValue(i + 1) switch
            {
                long whole => JsonValue.Create(whole),
                double real => JsonValue.Create(real),
                string text => JsonValue.Create(text),
                _ => null,
            };
        }
        return row;
    }

    /// <summary>
    /// A table from its columns, written "column", "column>table" for a reference, "column>table!"
    /// for one the row cannot stand without.
    /// </summary>
    private static Table Describe(string list, string name, string columns)
        => new(list, name, columns.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(c =>
        {
            var parts = c.TrimEnd('!').Split('>');
            if (parts.Length == 1) return new Field(c, Camel(c), null, false);
            // category_id goes as categorySyncId.
            return new Field(parts[0], Camel(parts[0][..^3]) + "SyncId", parts[1], c.EndsWith('!'));
        }).ToArray());

    /// <summary>sale_price becomes salePrice.</summary>
    private static string Camel(string column)
    {
        var words = column.Split('_');
        return words[0] + string.Concat(words.Skip(1).Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }

    /// <summary>The wire's text for a moment, such as 2026-03-01T10:15:00Z; a blank or unreadable one gives null.</summary>
    public static long? FromIso(string? iso)
        => DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at.ToUnixTimeSeconds()
            : null;

    /// <summary>Unix seconds as the wire's text, in UTC to the second.</summary>
    public static string Iso(long unixSeconds)
        => DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
