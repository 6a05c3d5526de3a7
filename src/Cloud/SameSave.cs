/*
 * Remembers, per database, the one save whose answer never came, for ten minutes. When the next
 * outgoing save is that same save under fresh sync ids, it decides whether the first one landed.
 * AfterALostAnswer pairs rows of the two payloads with Pairs. If this ledger already holds a
 * first-sent id, it throws. Otherwise it renames the new ids back to the first-sent ones and
 * returns true. Settled clears the memory after any answer, so only the save sent immediately
 * after a lost answer can be matched.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using IxroVio.Data;

namespace IxroVio.Cloud;

/// <summary>
/// The save that was sent but never heard of: tells a save that landed and lost its answer apart from a save that never landed, so the answer can be found by asking again instead of the save being done a second time.
///
/// Only the save the gate last sent is remembered, and only for a while.
/// </summary>
internal static class SameSave
{
    /// <summary>
    /// Older waits are dropped by AfterALostAnswer the next time it is asked.
    /// </summary>
    private static readonly TimeSpan Remembered = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Keyed weakly by database instance, so an entry goes away with its database; AddOrUpdate
    /// keeps at most one Lost per database.
    /// </summary>
    private static readonly ConditionalWeakTable<AppDatabase, Lost> Waiting = new();

    /// <summary>Every list the push sends, with the table each list is rows of.</summary>
    private static readonly (string list, string table)[] Lists =
    {
        ("units", "units"), ("categories", "categories"), ("parties", "parties"), ("products", "products"),
        ("batches", "stock_batches"), ("godowns", "godowns"), ("expenses", "expenses"), ("purchases", "purchases"), ("adjustments", "stock_moves"),
        ("payments", "payments"),
    };

    /// <summary>Fields left out when two rows are compared as the same save.</summary>
    private static readonly HashSet<string> NotTheSave = new() { "updatedAt", "occurredAt", "createdAt", "itemNo" };

    /// <summary>A save whose answer never came back: kept, with the save itself, because only that save may be asked about and only for a while.</summary>
    internal static void Unanswered(AppDatabase db, JsonObject sent)
        => Waiting.AddOrUpdate(db, new Lost(sent, DateTime.UtcNow));

    /// <summary>The next save reported on: an answer of either kind ends the waiting, so a later save that really did not land can never be mistaken for the one that did.</summary>
    internal static void Settled(AppDatabase db) => Waiting.Remove(db);

    /// <summary>When the save being sent is the same save whose answer was lost: throws if the ledger already holds its rows, since then it landed the first time; otherwise puts the rows back under the ids they were first sent with and returns true. Returns false when nothing is being waited on, the wait is too old, or the saves differ.</summary>
    internal static bool AfterALostAnswer(AppDatabase db, JsonObject outgoing)
    {
        if (!Waiting.TryGetValue(db, out var lost)) return false;
        // Example: lost at 10:00 UTC and asked at 10:11, so the entry is removed and the save goes
        // out as new.
        if (DateTime.UtcNow - lost.At > Remembered)
        {
            Waiting.Remove(db);
            return false;
        }
        // Compares the remembered payload against the one about to be sent; it never reads the
        // answer.
        var pairs = Pairs(lost.Sent, outgoing);

        // A save that is not the one being answered leaves the waiting as it is: a goods-in that was never answered must not be forgotten by reporting on some other save.
        if (pairs == null) return false;

        // Rows of the first save already in the ledger mean it landed the first time.
        if (pairs.Any(r => Holds(db, r.table, r.before)))
            throw new NotSavedException(
                "This was saved at the first try — the answer was lost on the way back, and it is in the list now. Nothing has been saved twice.",
                offline: false);

        // Renames the rows this ledger holds under the new ids to the ids first sent, so its rows
        // carry the same ids as the lost save.
        foreach (var (table, now, before) in pairs)
        {
            // The table name comes from Lists or the fixed names in Repeats, never from the
            // payload.
            using var restore = db.Command("UPDATE " + table + " SET sync_id = $before WHERE sync_id = $now");
            restore.Parameters.AddWithValue("$before", before);
            restore.Parameters.AddWithValue("$now", now);
            restore.ExecuteNonQuery();
        }
        return true;
    }

    /// <summary>Whether this device's ledger holds a row with this id.</summary>
    private static bool Holds(AppDatabase db, string table, string syncId)
    {
        using var find = db.Command("SELECT 1 FROM " + table + " WHERE sync_id = $s LIMIT 1");
        find.Parameters.AddWithValue("$s", syncId);
        // ExecuteScalar gives null when no row matched.
        return find.ExecuteScalar() != null;
    }

    /// <summary>Pairs each new row of the second save with a row of the first that is the same save under another id: the table, the id in the second save, and the id it was first sent with. Null when no row pairs.</summary>
    internal static List<(string table, string now, string before)> Pairs(JsonObject before, JsonObject now)
    {
        // Filled list by list, in Lists order, so parties and products are paired before
        // purchases, which can refer to them by id.
        var pairs = new List<(string table, string now, string before)>();
        foreach (var (list, table) in Lists)
        {
            var firstRows = Rows(before[list]);
            var resentRows = Rows(now[list]);
            // Rows of the first save whose id the second save no longer carries: the only ones a
            // new row can be a repeat of.
            var lost = firstRows.Where(w => resentRows.All(n => IdOf(n) != IdOf(w))).ToList();
            // Only rows whose id the first save never had are tried. Each first-save row is taken
            // at most once and removed on a match, and break moves on to the next new row.
            foreach (var n in resentRows.Where(n => firstRows.All(w => IdOf(w) != IdOf(n))))
                foreach (var w in lost.ToList())
                    if (Repeats(list, table, n, w, pairs) is { } repeat)
                    {
                        // All pairs found so far are passed to Repeats as known. For example, a
                        // resent purchase naming party id q2 matches once (parties, q2, q1) is
                        // already paired.
                        pairs.AddRange(repeat);
                        lost.Remove(w);
                        break;
                    }
        }
        // Null rather than empty, so AfterALostAnswer can test for "not the same save" in one
        // check.
        return pairs.Count > 0 ? pairs : null;
    }

    private static List<JsonObject> Rows(JsonNode list) => list is JsonArray array ? array.OfType<JsonObject>().ToList() : new List<JsonObject>();

    private static string IdOf(JsonObject row) => row["syncId"]?.GetValue<string>();

    /// <summary>Whether two rows are the same save, with the ids paired; a purchase's lines and stock moves are paired too. Null when they differ.</summary>
    private static List<(string table, string now, string before)> Repeats(string list, string table, JsonObject row, JsonObject candidate, List<(string table, string now, string before)> known)
    {
        string syncId = IdOf(row), firstSent;
        // A row without an id on either side can never be paired.
        if (string.IsNullOrEmpty(syncId) || string.IsNullOrEmpty(firstSent = IdOf(candidate))) return null;
        // Tuples are (table, id in the resend, id first sent).
        var pairs = new List<(string table, string now, string before)> { (table, syncId, firstSent) };
        if (list == "purchases")
        {
            // Lines and moves are passed first save first, matched by position, and must have the
            // same count.
            if (!PairAll("purchase_items", candidate["items"], row["items"], pairs)) return null;
            if (!PairAll("stock_moves", candidate["moves"], row["moves"], pairs)) return null;
        }

        // Only the fields that were sent are compared, with every id already paired turned back into the one first sent.
        var sent = Stripped(row);
        // A plain text replace over the whole JSON string: every paired new id anywhere in the
        // row, including ids that refer to other rows, becomes its first-sent id.
        foreach (var (_, now, before) in known.Concat(pairs)) sent = sent.Replace(now, before, StringComparison.Ordinal);
        // Compared as JSON text, so equal rows must also list their fields in the same order.
        return sent == Stripped(candidate) ? pairs : null;
    }

    /// <summary>Pairs two copies of a row's nested rows in order. False when the counts differ or a row has no id.</summary>
    private static bool PairAll(string table, JsonNode first, JsonNode resent, List<(string table, string now, string before)> pairs)
    {
        var before = Rows(first);
        var now = Rows(resent);
        // Different counts mean a different purchase, so the whole row is rejected.
        if (before.Count != now.Count) return false;
        for (var i = 0; i < before.Count; i++)
        {
            string firstSent = IdOf(before[i]), resentId;
            if (string.IsNullOrEmpty(firstSent) || string.IsNullOrEmpty(resentId = IdOf(now[i]))) return false;
            pairs.Add((table, resentId, firstSent));
        }
        return true;
    }

    private static string Stripped(JsonNode row)
    {
        // Stripping works on a deep copy, so the payload being sent and the remembered one keep
        // their timestamps and itemNo.
        var copy = (JsonObject)row.DeepClone();
        Strip(copy);
        return copy.ToJsonString();
    }

    private static void Strip(JsonNode node)
    {
        switch (node)
        {
            case JsonObject o:
                // Runs at every depth, so nested lines and moves lose their timestamps and itemNo
                // too.
                foreach (var field in NotTheSave) o.Remove(field);
                // The property list is copied before recursing.
                foreach (var (_, child) in o.ToList()) Strip(child);
                break;
            case JsonArray list:
                foreach (var child in list) Strip(child);
                break;
        }
    }

    /// <summary>
    /// The remembered payload and the UTC time it went unanswered.
    /// </summary>
    private sealed record Lost(JsonObject Sent, DateTime At);
}
