/*
 * Writes what the server sent into the books, in a transaction of its own rather than through
 * BookWrite, so nothing taken from the server is sent back to it. Rows are matched by sync id, in
 * an order that puts every row before the rows that name it, and the sync ids a row names are
 * turned back into this book's own ids. A bill or a purchase brings its lines and stock moves
 * whole: the ones held are replaced, so a line or move removed on another counter (an edited or
 * cancelled bill) goes here too. A row already held exactly as sent is left alone and not counted.
 */
using System.Text;
using System.Text.Json.Nodes;
using IxroVio.Data;
using Microsoft.Data.Sqlite;
using static IxroVio.Services.Sync.SyncSerializer;

namespace IxroVio.Services.Sync;

/// <summary>
/// Puts the server's rows into this book. Unknown fields are passed over, and a field a row does
/// not carry leaves the column as it is (or at its default for a new row).
/// </summary>
public sealed class SyncApplier
{
    /// <summary>Every list the server may send, each after the lists its rows name.</summary>
    private static readonly Table[] Order =
        { Units, Categories, Parties, Products, Stores, Godowns, Batches, Sales, Purchases, Payments, Expenses, Moves };

    private readonly AppDatabase _db;
    private readonly SyncSerializer _books;

    public SyncApplier(AppDatabase db)
    {
        _db = db;
        _books = new SyncSerializer(db);
    }

    /// <summary>
    /// True: the server's row always wins. False: a row changed here later than the server's copy
    /// of it is kept until it has been sent.
    /// </summary>
    public bool ServerIsTheBooks { get; set; }

    /// <summary>Writes every row of the answer and returns how many rows it changed.</summary>
    public int Apply(JsonObject body)
    {
        var changed = 0;
        // Nothing is kept unless every row went in.
        using var tx = _db.BeginTransaction();
        foreach (var table in Order)
        {
            if (body[table.List] is not JsonArray rows) continue;
            foreach (var row in rows.OfType<JsonObject>())
                if (Take(tx, table, row)) changed++;
        }
        tx.Commit();
        return changed;
    }

    /// <summary>One row and, for a bill or purchase, its lines and moves. False when nothing changed.</summary>
    private bool Take(SqliteTransaction tx, Table table, JsonObject row)
    {
        if (Text(row["syncId"]) is not { Length: > 0 } syncId) return false;
        if (_books.Held(table, syncId) is { } held)
        {
            if (Shape(table, row, row) == Shape(table, held, row)) return false;
            if (!ServerIsTheBooks && Whole(held["updatedAt"]) > Whole(row["updatedAt"])) return false;
        }

        if (Write(tx, table, row, new()) is not { } id) return false;
        if (table.Children is not { } nested) return true;

        if (row["items"] is JsonArray items)
        {
            Delete(tx, $"DELETE FROM {nested.Items.Name} WHERE {nested.ItemParent} = $parent", id);
            foreach (var item in items.OfType<JsonObject>())
                Write(tx, nested.Items, item, new() { [nested.ItemParent] = id });
        }
        if (row["moves"] is JsonArray moves)
        {
            // The same moves SaleRepository.Edit and Cancel take away: every one booked against it.
            Delete(tx, $"DELETE FROM stock_moves WHERE ref_table = '{table.Name}' AND ref_id = $parent", id);
            foreach (var move in moves.OfType<JsonObject>())
                Write(tx, nested.Moves, move, new() { ["ref_table"] = table.Name, ["ref_id"] = id });
        }
        return true;
    }

    /// <summary>
    /// Inserts the row, or updates the one held under its sync id, with the fields it carries and
    /// the columns given; returns its id here. Null when it names a row it cannot stand without
    /// and this book does not hold that row.
    /// </summary>
    private long? Write(SqliteTransaction tx, Table table, JsonObject row, Dictionary<string, object> fixedColumns)
    {
        var values = new Dictionary<string, object>(fixedColumns);
        foreach (var field in table.Fields)
        {
            if (values.ContainsKey(field.Column) || !row.TryGetPropertyValue(field.Name, out var node)) continue;
            if (field.Points is null)
            {
                values[field.Column] = Value(node);
                continue;
            }
            var named = Text(node) is { Length: > 0 } other ? IdOf(tx, field.Points, other) : null;
            if (named is null && field.Needed) return null;
            values[field.Column] = (object?)named ?? DBNull.Value;
        }

        var columns = values.Keys.ToList();
        using (var upsert = _db.Command(
            $"INSERT INTO {table.Name} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", columns.Select((_, i) => "$v" + i))}) " +
            $"ON CONFLICT(sync_id) DO UPDATE SET {string.Join(", ", columns.Select(c => $"{c} = excluded.{c}"))}"))
        {
            upsert.Transaction = tx;
            for (var i = 0; i < columns.Count; i++) upsert.Parameters.AddWithValue("$v" + i, values[columns[i]]);
            upsert.ExecuteNonQuery();
        }
        return IdOf(tx, table.Name, Text(row["syncId"])!);
    }

    private long? IdOf(SqliteTransaction tx, string table, string syncId)
    {
        using var find = _db.Command($"SELECT id FROM {table} WHERE sync_id = $sync");
        find.Transaction = tx;
        find.Parameters.AddWithValue("$sync", syncId);
        return find.ExecuteScalar() is long id ? id : null;
    }

    private void Delete(SqliteTransaction tx, string sql, long parent)
    {
        using var delete = _db.Command(sql);
        delete.Transaction = tx;
        delete.Parameters.AddWithValue("$parent", parent);
        delete.ExecuteNonQuery();
    }

    /// <summary>
    /// A row as text, only the fields <paramref name="keys"/> carries, in the table's order, its
    /// nested lists line by line — so the server's row and the held one compare on what was sent.
    /// </summary>
    private static string Shape(Table table, JsonObject row, JsonObject keys)
    {
        var text = new StringBuilder();
        foreach (var field in table.Fields)
            if (keys.ContainsKey(field.Name))
                text.Append(field.Name).Append('=').Append(row[field.Name]?.ToJsonString() ?? "null").Append(';');
        if (table.Children is not { } nested) return text.ToString();

        foreach (var (list, child) in new[] { ("items", nested.Items), ("moves", nested.Moves) })
        {
            if (keys[list] is not JsonArray wanted) continue;
            var had = row[list] as JsonArray;
            text.Append(list).Append(':').Append(had?.Count ?? -1).Append('[');
            if (had?.Count == wanted.Count)
                for (var i = 0; i < had.Count; i++)
                    if (had[i] is JsonObject one && wanted[i] is JsonObject like)
                        text.Append(Shape(child, one, like)).Append('|');
            text.Append(']');
        }
        return text.ToString();
    }

    /// <summary>A field's value as SQLite takes it: numbers as numbers, true and false as 1 and 0.</summary>
    private static object Value(JsonNode? node) => node switch
    {
        null => DBNull.Value,
        JsonValue v when v.TryGetValue<long>(out var whole) => whole,
        JsonValue v when v.TryGetValue<int>(out var small) => (long)small,
        JsonValue v when v.TryGetValue<double>(out var real) => real,
        JsonValue v when v.TryGetValue<bool>(out var flag) => flag ? 1L : 0L,
        JsonValue v when v.TryGetValue<string>(out var text) => text,
        _ => node.ToJsonString(),
    };

    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;

    private static long Whole(JsonNode? node) => Value(node) switch { long l => l, double d => (long)d, _ => 0 };
}
