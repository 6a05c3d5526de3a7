/*
 * Lists returnable sales or purchases and records returns against them. Returnable reads lookups
 * and sums from separate queries into dictionaries, then joins them in memory into ReturnableDoc
 * records for the return desk. Save takes the lines picked from those records and, inside one
 * write transaction, books stock moves, touches the document's updated_at and settles the money.
 * Stock moves are matched to documents through ref_table, ref_id and product_id, so both methods
 * key on the same table names and move kinds.
 */
using IxroVio.Models;
using Microsoft.Data.Sqlite;

namespace IxroVio.Data;

public sealed class ReturnRepository
{
    private readonly AppDatabase _db;

    /// <summary>
    /// Used both as the ref_table value on stock moves and to pick the document table, so
    /// Returnable's lookups find exactly the moves Save writes.
    /// </summary>
    private const string SaleRef = "sales";
    private const string PurchaseRef = "purchases";

    public ReturnRepository(AppDatabase db) => _db = db;

    /// Documents the desk can still return from: confirmed sales (customer
    /// returns) or confirmed purchases (returns to supplier), each with the
    /// quantity already moved back so the picker never offers the same line
    /// of stock twice.
    public List<ReturnableDoc> Returnable(ReturnDirection direction, int limit = 40)
    {
        // Every table, move kind and fallback label below is chosen from this one flag.
        bool fromCustomer = direction == ReturnDirection.FromCustomer;
        string table = fromCustomer ? SaleRef : PurchaseRef;
        StockMoveKind restock = fromCustomer ? StockMoveKind.Return : StockMoveKind.PurchaseReturn;
        StockMoveKind original = fromCustomer ? StockMoveKind.Sale : StockMoveKind.Purchase;

        // Every product and party is loaded once up front, so line and document names come from
        // dictionary lookups instead of one query per row.
        Dictionary<int, string> products = new();
        using (var cmd = _db.Command("SELECT id, name FROM products"))
        {
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                products[reader.GetInt32(0)] = reader.GetString(1);
        }

        Dictionary<int, string> people = new();
        using (var cmd = _db.Command("SELECT id, name FROM parties"))
        {
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                people[reader.GetInt32(0)] = reader.GetString(1);
        }

        // Quantity already moved back, per document and line, so a second
        // return can only ever take what is left.
        Dictionary<string, double> returned = new();
        using (var cmd = _db.Command(
            "SELECT ref_id, product_id, SUM(ABS(qty_base)) FROM stock_moves " +
            "WHERE kind = $kind AND ref_table = $table AND ref_id IS NOT NULL GROUP BY ref_id, product_id"))
        {
            cmd.Parameters.AddWithValue("$kind", EnumText.Name(restock));
            cmd.Parameters.AddWithValue("$table", table);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                returned[$"{reader.GetInt32(0)}:{reader.GetInt32(1)}"] = reader.GetDouble(2);
        }

        // Batch and godown each original move was booked against, so a return
        // goes back to the stock and shelf it left from instead of a generic
        // product total that bills would otherwise have to guess at.
        Dictionary<string, (int? Batch, int? Godown)> origin = new();
        using (var cmd = _db.Command(
            "SELECT ref_id, product_id, batch_id, godown_id FROM stock_moves " +
            "WHERE ref_table = $table AND ref_id IS NOT NULL AND kind = $kind"))
        {
            cmd.Parameters.AddWithValue("$table", table);
            cmd.Parameters.AddWithValue("$kind", EnumText.Name(original));
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                origin[$"{reader.GetInt32(0)}:{reader.GetInt32(1)}"] =
                    (reader.IsDBNull(2) ? null : reader.GetInt32(2),
                     reader.IsDBNull(3) ? null : reader.GetInt32(3));
            }
        }

        // Purchases select a constant 0 in place of number_pending, so only sales can show "Number
        // pending".
        string sql = fromCustomer
            ? "SELECT id, invoice_no, party_id, occurred_at, total, paid_amount, number_pending FROM sales " +
              "WHERE status = $status ORDER BY occurred_at DESC, id DESC LIMIT $limit"
            : "SELECT id, bill_no, party_id, occurred_at, total, paid_amount, 0 FROM purchases " +
              "WHERE status = $status ORDER BY occurred_at DESC, id DESC LIMIT $limit";

        List<(int Id, string No, int? Party, DateTime At, double Total, double Paid)> shells = new();
        using (var cmd = _db.Command(sql))
        {
            cmd.Parameters.AddWithValue("$status", EnumText.Name(DocStatus.Confirmed));
            // The limit caps only the documents. The line query below reads lines for every
            // document, and lines of documents outside the limit are grouped but never used.
            cmd.Parameters.AddWithValue("$limit", limit);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                int id = reader.GetInt32(0);
                string no = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                // A sale whose number is still pending shows that label instead of any stored
                // number. A blank number falls back to "Load #" plus the id, so a sale with id 7
                // and an empty invoice_no shows "Load #7".
                if (reader.GetInt32(6) != 0) no = "Number pending";
                shells.Add((id, no.Trim().Length > 0 ? no : "Load #" + id,
                    reader.IsDBNull(2) ? null : reader.GetInt32(2),
                    Clock.ToLocal(reader.GetInt64(3)), reader.GetDouble(4), reader.GetDouble(5)));
            }
        }

        Dictionary<int, List<ReturnableLine>> lines = new();
        string lineSql = fromCustomer
            ? "SELECT sale_id, product_id, description, qty, rate, tax_amount FROM sale_items ORDER BY sort_order"
            : "SELECT purchase_id, product_id, description, qty, rate, tax_amount FROM purchase_items";
        using (var cmd = _db.Command(lineSql))
        {
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                int docId = reader.GetInt32(0);
                // A line with no product keeps its description, or "Item" if that is empty.
                int? productId = reader.IsDBNull(1) ? null : reader.GetInt32(1);
                string description = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                string name = productId.HasValue && products.TryGetValue(productId.Value, out string? product)
                    ? product
                    : description.Length > 0 ? description : "Item";
                // With a null product the key becomes "docId:" with nothing after the colon. It
                // matches no stock move, so returned falls back to 0 and origin to no batch or
                // godown.
                string key = $"{docId}:{productId}";
                (int? batchId, int? godownId) = origin.GetValueOrDefault(key);

                if (!lines.TryGetValue(docId, out var row)) lines[docId] = row = new List<ReturnableLine>();
                row.Add(new ReturnableLine(productId, name, reader.GetDouble(3), reader.GetDouble(4),
                    returned.GetValueOrDefault(key), reader.IsDBNull(5) ? 0.0 : reader.GetDouble(5),
                    batchId, godownId));
            }
        }

        return shells.Select(shell => new ReturnableDoc(shell.Id, shell.No, shell.At,
            shell.Party is { } partyId && people.TryGetValue(partyId, out string? person)
                ? person : fromCustomer ? "Walk-in" : "Cash purchase",
            shell.Party, shell.Total, shell.Paid, lines.GetValueOrDefault(shell.Id) ?? new List<ReturnableLine>())).ToList();
    }

    /// Writes a return. Stock comes back always; whether it goes back on the
    /// shelf is the per-line Restock choice, and `settlement` takes the money
    /// owed back off the books, leaving an off-balance credit, or paying it out.
    public void Save(ReturnDirection direction, ReturnableDoc doc, int? partyId,
        IReadOnlyList<ReturnLine> lines, ReturnSettlement settlement, DateTime? at = null)
    {
        // An empty return throws before the transaction opens, so nothing is written.
        if (lines.Count == 0) throw new ArgumentException("A return needs at least one line.");
        DateTime when = at ?? DateTime.Now;
        bool fromCustomer = direction == ReturnDirection.FromCustomer;
        // The money figure includes lines without a product, even though those lines book no stock
        // below.
        double total = lines.Sum(l => l.Total);

        using var tx = _db.BeginWrite();
        foreach (ReturnLine line in lines)
        {
            // A line with no product has nothing to move in stock, but it still counts toward the
            // settlement.
            if (line.ProductId is null) continue;
            // A return from a customer is value arriving back in; a return to a
            // supplier is value leaving, so its quantity goes out of stock.
            StockRepository.InsertMove(_db, tx, line.ProductId.Value, fromCustomer ? line.Qty : -line.Qty,
                fromCustomer ? StockMoveKind.Return : StockMoveKind.PurchaseReturn,
                fromCustomer ? SaleRef : PurchaseRef, doc.Id, line.Rate, line.Reason, when,
                line.BatchId, line.GodownId);

            // A write-off returns nothing to the shelf: book the opposite
            // movement straight away so the figures still close.
            if (!line.Restock)
                StockRepository.InsertMove(_db, tx, line.ProductId.Value, fromCustomer ? -line.Qty : line.Qty,
                    StockMoveKind.Adjustment, fromCustomer ? SaleRef : PurchaseRef, doc.Id, line.Rate,
                    (fromCustomer ? "Written off: " : "Already written off: ") + line.Reason, when,
                    line.BatchId, line.GodownId);
        }

        // The document's updated_at changes on every return, whatever the settlement.
        using (var cmd = _db.Command(fromCustomer
            ? "UPDATE sales SET updated_at = $now WHERE id = $id"
            : "UPDATE purchases SET updated_at = $now WHERE id = $id"))
        {
            cmd.Transaction = tx;
            cmd.Parameters.AddWithValue("$now", Clock.Now());
            cmd.Parameters.AddWithValue("$id", doc.Id);
            cmd.ExecuteNonQuery();
        }

        switch (settlement)
        {
            case ReturnSettlement.OffBalance:
                // Only the part of the return covered by the document's open amount raises the
                // paid figure. With a total of 500 and Open of 200, paid goes up by 200. The other
                // 300 is not booked by this method.
                double deducted = Math.Min(total, doc.Open);
                if (deducted > 0)
                {
                    using var cmd = _db.Command(fromCustomer
                        ? "UPDATE sales SET paid_amount = $paid, updated_at = $now WHERE id = $id"
                        : "UPDATE purchases SET paid_amount = $paid, updated_at = $now WHERE id = $id");
                    cmd.Transaction = tx;
                    // The new paid value is computed from the doc passed in, not read again from
                    // the database, so it relies on that doc being current.
                    cmd.Parameters.AddWithValue("$paid", doc.Paid + deducted);
                    cmd.Parameters.AddWithValue("$now", Clock.Now());
                    cmd.Parameters.AddWithValue("$id", doc.Id);
                    cmd.ExecuteNonQuery();
                }
                break;

            case ReturnSettlement.Cash:
            case ReturnSettlement.Bank:
                // A cash or bank refund is recorded as an expenses row with no category, for the
                // full line total regardless of what is still open on the document.
                using (var cmd = _db.Command(
                    "INSERT INTO expenses (sync_id, device_id, updated_at, occurred_at, category_id, party_id, " +
                    "amount, payment_mode, note, direction) VALUES ($sync, $device, $now, $at, NULL, $party, " +
                    "$amount, $mode, $note, $direction)"))
                {
                    cmd.Transaction = tx;
                    cmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
                    cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
                    cmd.Parameters.AddWithValue("$now", Clock.Now());
                    cmd.Parameters.AddWithValue("$at", Clock.From(when));
                    // Without a party the row is stored with a NULL party_id.
                    cmd.Parameters.AddWithValue("$party", (object?)partyId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("$amount", total);
                    cmd.Parameters.AddWithValue("$mode",
                        EnumText.Name(settlement == ReturnSettlement.Cash ? PaymentMode.Cash : PaymentMode.Bank));
                    cmd.Parameters.AddWithValue("$note", (fromCustomer ? "Refund on " : "Return credit on ") + doc.No);
                    // A customer refund is money going out. A supplier return brings money in, so
                    // the same table carries both, told apart by direction.
                    cmd.Parameters.AddWithValue("$direction",
                        EnumText.Name(fromCustomer ? MoneyDirection.CashOut : MoneyDirection.CashIn));
                    cmd.ExecuteNonQuery();
                }
                break;
        }

        // Nothing is committed until every stock move, document update and settlement step above
        // has run. An exception before this line leaves the transaction uncommitted.
        tx.Commit();
    }
}
