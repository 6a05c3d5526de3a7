/*
 * Saves supplier purchase bills and lists saved ones. Create writes the bill header and then each
 * PurchaseLine as an item row. For stock-tracked products it also raises stock, through a batch
 * when a batch number or expiry is given. It then sets each product's purchase price, all under
 * one write transaction that is committed at the end. Header totals are summed from the lines' own
 * Tax and Total, so the header and lines agree. Between reads confirmed purchases back as
 * PurchaseRow values, optionally limited to one store.
 */
using System.Data;
using IxroVio.Models;

namespace IxroVio.Data;

public sealed class PurchaseLine
{
    public required Product Product { get; init; }
    public required Unit Unit { get; init; }
    public double Qty { get; set; } = 1;
    public double Rate { get; set; }
    public string BatchNo { get; set; } = string.Empty;

    public DateTime? ExpiryDate { get; set; }

    public double TaxRatePct { get; set; }
    public TaxMode TaxMode { get; set; }
    public double DiscountAmount { get; set; }

    /// <summary>Qty in the product's base unit — what stock moves with.</summary>
    public double QtyBase => Qty;

    /// <summary>
    /// The discount comes off the line amount after it is rounded to two places, and LineTax.Of
    /// then splits tax by rate and mode. For example, Qty 4 × Rate 2.5 = 10, less a discount of 1,
    /// passes 9 on. Split is rebuilt on every read, so Tax and Total always follow the current Qty,
    /// Rate and discount.
    /// </summary>
    private LineTax Split => LineTax.Of(Math.Round(Qty * Rate, 2) - DiscountAmount, TaxRatePct, TaxMode);

    public double Tax => Split.Tax;
    public double Total => Split.Total;
}

/// <summary>
/// A purchase bill, inward. A confirmed purchase raises stock — at cost, since that is
/// what weighted-average costing is fed — and the rate becomes the product's purchase
/// price.
/// </summary>
public sealed class PurchaseRepository
{
    private readonly AppDatabase _db;
    public PurchaseRepository(AppDatabase db) => _db = db;

    public int Create(IReadOnlyList<PurchaseLine> lines, int? partyId = null, string billNo = "",
        double paidAmount = 0, PaymentMode paymentMode = PaymentMode.Cash, DateTime? occurredAt = null,
        int? godownId = null, string note = "", string? storeSyncId = null)
    {
        // An empty bill is rejected before anything is written.
        if (lines.Count == 0)
            throw new ArgumentException("A purchase needs at least one line.", nameof(lines));

        var when = occurredAt ?? DateTime.Now;
        // Each sum is rounded once after adding, so header figures are kept to two places.
        var total = Math.Round(lines.Sum(l => l.Total), 2);
        var tax = Math.Round(lines.Sum(l => l.Tax), 2);
        var discount = Math.Round(lines.Sum(l => l.DiscountAmount), 2);
        var subtotal = Math.Round(lines.Sum(l => l.Qty * l.Rate), 2);

        // Every command below is given this transaction, and the only Commit is the last step, so
        // the header, items, stock moves and price updates go in together.
        using var write = _db.BeginWrite();

        using (var ins = _db.Command("""
            INSERT INTO purchases (sync_id, device_id, updated_at, bill_no, store_sync_id, party_id, occurred_at,
                                   subtotal, discount_amount, tax_amount, total, paid_amount, payment_mode, status, note, godown_id)
            VALUES ($sync, $device, $now, $bill, $store, $party, $at, $sub, $disc, $tax, $total, $paid, $mode, $status, $note, $godown)
            """))
        {
            ins.Transaction = write;
            ins.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
            ins.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
            ins.Parameters.AddWithValue("$now", Clock.Now());
            ins.Parameters.AddWithValue("$bill", billNo.Trim());
            ins.Parameters.AddWithValue("$store", (object?)storeSyncId ?? DBNull.Value);
            ins.Parameters.AddWithValue("$party", (object?)partyId ?? DBNull.Value);
            ins.Parameters.AddWithValue("$at", Clock.From(when));
            ins.Parameters.AddWithValue("$sub", subtotal);
            ins.Parameters.AddWithValue("$disc", discount);
            ins.Parameters.AddWithValue("$tax", tax);
            ins.Parameters.AddWithValue("$total", total);
            ins.Parameters.AddWithValue("$paid", paidAmount);
            ins.Parameters.AddWithValue("$mode", EnumText.Name(paymentMode));
            // Purchases are always saved as Confirmed, the only status Between lists.
            ins.Parameters.AddWithValue("$status", EnumText.Name(DocStatus.Confirmed));
            ins.Parameters.AddWithValue("$godown", (object?)godownId ?? DBNull.Value);
            ins.Parameters.AddWithValue("$note", note.Trim());
            ins.ExecuteNonQuery();
        }

        int purchaseId;
        // This is read right after the header insert and before any item insert, because each item
        // insert changes last_insert_rowid on this connection.
        using (var id = _db.Command("SELECT last_insert_rowid()"))
        { id.Transaction = write; purchaseId = Convert.ToInt32(id.ExecuteScalar()); }

        // sort_order numbers the lines from 0 in list order, keeping the bill's line order.
        var order = 0;
        foreach (var line in lines)
        {
            using (var it = _db.Command("""
                INSERT INTO purchase_items (sync_id, device_id, updated_at, purchase_id, product_id, description, qty, unit_id,
                                            qty_base, rate, discount_amount, tax_rate_pct, tax_amount, line_total, sort_order)
                VALUES ($sync, $device, $now, $purchase, $product, $desc, $qty, $unit, $qtyBase, $rate,
                        $disc, $taxPct, $taxAmt, $total, $order)
                """))
            {
                it.Transaction = write;
                it.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
                it.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
                it.Parameters.AddWithValue("$now", Clock.Now());
                it.Parameters.AddWithValue("$purchase", purchaseId);
                it.Parameters.AddWithValue("$product", line.Product.Id);
                it.Parameters.AddWithValue("$desc", line.Product.Name);
                it.Parameters.AddWithValue("$qty", line.Qty);
                it.Parameters.AddWithValue("$unit", line.Unit.Id);
                it.Parameters.AddWithValue("$qtyBase", line.QtyBase);
                it.Parameters.AddWithValue("$rate", line.Rate);
                it.Parameters.AddWithValue("$disc", line.DiscountAmount);
                it.Parameters.AddWithValue("$taxPct", line.TaxRatePct);
                it.Parameters.AddWithValue("$taxAmt", line.Tax);
                it.Parameters.AddWithValue("$total", line.Total);
                it.Parameters.AddWithValue("$order", order++);
                it.ExecuteNonQuery();
            }

            // Stock moves only for products that track it; the item row and the price update
            // happen for every line.
            if (line.Product.TrackStock)
            {
                // A batch is looked up or made only when a batch number or expiry is given. Its
                // cost is Total / Qty, with tax and discount included; for example, Total 118 for
                // Qty 10 gives 11.8. A zero Qty passes no cost rather than dividing by zero.
                int? batchId = !string.IsNullOrWhiteSpace(line.BatchNo) || line.ExpiryDate is not null
                    ? new BatchRepository(_db).FindOrCreate(write, line.Product.Id, line.BatchNo,
                        line.ExpiryDate, line.Qty == 0 ? null : line.Total / line.Qty)
                    : null;

                // The move is costed at Rate, the pre-tax price, and dated at the bill's time
                // rather than the save time.
                StockRepository.InsertMove(_db, write, line.Product.Id, line.QtyBase, StockMoveKind.Purchase,
                    "purchases", purchaseId, line.Rate, occurredAt: when, batchId: batchId, godownId: godownId);
            }

            // The last price paid becomes the product's purchase price.
            using var price = _db.Command("UPDATE products SET purchase_price = $rate, updated_at = $now WHERE id = $id");
            price.Transaction = write;
            // When the same product is on several lines, the last line's rate is the one that
            // stays.
            price.Parameters.AddWithValue("$rate", line.Rate);
            price.Parameters.AddWithValue("$now", Clock.Now());
            price.Parameters.AddWithValue("$id", line.Product.Id);
            price.ExecuteNonQuery();
        }

        write.Commit();
        return purchaseId;
    }

    public List<PurchaseRow> Between(DateTime from, DateTime to, Store? firm = null)
    {
        var rows = new List<PurchaseRow>();
        // With no store, every purchase is listed. The default store also takes purchases saved
        // with no store, and any other store takes only its own. The clause is fixed text, and the
        // store id goes in as $firm, which is added only when a store is given.
        var storeFilter = firm is null ? string.Empty
            : firm.IsDefault ? " AND (p.store_sync_id = $firm OR p.store_sync_id IS NULL)" : " AND p.store_sync_id = $firm";
        // from is inclusive and to is exclusive, so back-to-back ranges never share a row. Rows
        // come newest first, with id breaking ties, and COALESCE gives bills with no supplier an
        // empty name.
        using var cmd = _db.Command(
            "SELECT p.id, p.bill_no, COALESCE(pa.name, ''), p.occurred_at, p.total, p.paid_amount " +
            "FROM purchases p LEFT JOIN parties pa ON pa.id = p.party_id " +
            "WHERE p.occurred_at >= $from AND p.occurred_at < $to AND p.status = $status" + storeFilter +
            " ORDER BY p.occurred_at DESC, p.id DESC");
        cmd.Parameters.AddWithValue("$from", Clock.From(from));
        cmd.Parameters.AddWithValue("$to", Clock.From(to));
        cmd.Parameters.AddWithValue("$status", EnumText.Name(DocStatus.Confirmed));
        if (firm is not null) cmd.Parameters.AddWithValue("$firm", firm.SyncId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            rows.Add(new PurchaseRow(r.GetInt32(0), r.GetString(1), r.GetString(2),
                Clock.ToLocal(r.GetInt64(3)), r.GetDouble(4), r.GetDouble(5)));
        return rows;
    }
}

public sealed record PurchaseRow(int Id, string BillNo, string Supplier, DateTime OccurredAt, double Total, double Paid)
{
    /// <summary>
    /// This is the amount still owed; for example, Total 500 with Paid 200 gives 300, and an
    /// overpayment gives a negative Due.
    /// </summary>
    public double Due => Total - Paid;
}
