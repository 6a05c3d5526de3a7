/*
 * Writes the bill and item numbers the server assigned back into this counter's rows after a save.
 * A bill made here carries Placeholder(its sync id) until then. Apply walks the sales and products
 * of the payload that was sent, looks each sync id up in the answer's numbers.invoices and
 * numbers.items, and updates the row by sync_id only where the server's number differs from the
 * one sent.
 */
using System.Text.Json.Nodes;
using IxroVio.Data;

namespace IxroVio.Cloud;

/// <summary>
/// The bill number and the item number the server gave a save, put in where the gate's sentinel was.
///
/// The server numbers the rows itself, so the number a bill has comes back inside the answer.
/// </summary>
internal static class CloudNumbers
{
    /// <summary>
    /// The prefix a placeholder carries, checked with an ordinal StartsWith.
    /// </summary>
    private const string Mark = "#new-";

    /// <summary>The invoice number a bill made here carries until the server has answered. Built from the bill's own key, so it cannot collide with a number the server has actually handed out.</summary>
    internal static string Placeholder(string saleSyncId) => Mark + saleSyncId;

    /// <summary>
    /// Null is not a placeholder, so a sale sent with no invoice number never fails Apply.
    /// </summary>
    internal static bool IsPlaceholder(string invoiceNo) => invoiceNo != null && invoiceNo.StartsWith(Mark, StringComparison.Ordinal);

    /// <summary>Writes the numbers the server gave: the invoice numbers of the bills and the item numbers of the products. Returns false when a bill that still carried a sentinel came back with no number at all, so the caller can tell the counter it was not taken.</summary>
    internal static bool Apply(AppDatabase db, JsonObject sent, JsonObject answer)
    {
        // An answer with no numbers object leaves all three lookups null: every sale still on a
        // placeholder then makes Apply return false, and everything else is skipped.
        var numbers = answer?["numbers"] as JsonObject;
        var invoices = numbers?["invoices"] as JsonObject;
        var items = numbers?["items"] as JsonObject;

        // A bill the answer named no number for is only a failure when it is still on its sentinel.
        foreach (var sale in Rows(sent, "sales"))
        {
            // A sale with no string syncId cannot be matched to a row, so it is skipped.
            if (sale["syncId"]?.GetValue<string>() is not { } key) continue;
            var number = invoices?[key]?.GetValue<string>();
            // A placeholder coming back from the server counts as no number. Example: sent "#new-"
            // plus the key with nothing returned gives false; sent "INV-12" with nothing returned
            // keeps "INV-12".
            if (string.IsNullOrWhiteSpace(number) || IsPlaceholder(number))
            {
                // Returns on the first such sale, so sales updated earlier in this loop stay
                // updated and products are not touched.
                if (IsPlaceholder(sale["invoiceNo"]?.GetValue<string>())) return false;
                continue;
            }
            // No write when the server kept the number that was sent.
            if (number == sale["invoiceNo"]?.GetValue<string>()) continue;
            using var set = db.Command("UPDATE sales SET invoice_no = $no WHERE sync_id = $sync");
            set.Parameters.AddWithValue("$no", number);
            set.Parameters.AddWithValue("$sync", key);
            set.ExecuteNonQuery();
        }

        // A product the server numbered differently from what was sent takes the server's number.
        foreach (var product in Rows(sent, "products"))
        {
            if (product["syncId"]?.GetValue<string>() is not { } key) continue;
            var number = AsInt(items?[key]);
            // A missing or non-numeric item number is skipped. Example: sent itemNo 7, answer 9,
            // so the row becomes 9; answer 7 means no write.
            if (number == null || AsInt(product["itemNo"]) == number) continue;
            using var set = db.Command("UPDATE products SET item_no = $no WHERE sync_id = $sync");
            set.Parameters.AddWithValue("$no", number.Value);
            set.Parameters.AddWithValue("$sync", key);
            set.ExecuteNonQuery();
        }

        return true;
    }

    /// <summary>Numbers on the wire are read as numbers, however they were written.</summary>
    internal static int? AsInt(JsonNode node)
        => node is JsonValue value
            ? value.TryGetValue<int>(out var whole) ? whole
                : value.TryGetValue<long>(out var big) ? (int)big
                : value.TryGetValue<double>(out var real) ? (int)real
                : null
            : null;

    /// <summary>
    /// A missing or non-array list yields nothing, and entries that are not objects are skipped.
    /// </summary>
    private static IEnumerable<JsonObject> Rows(JsonObject payload, string key)
        => payload[key] is JsonArray rows ? rows.OfType<JsonObject>() : Array.Empty<JsonObject>();
}
