/*
 * Batches of stock: a delivery with a batch number or expiry gets a stock_batches row, and a sale
 * with no batch named draws from the one that expires soonest while it still holds stock.
 */
namespace IxroVio.Data;

public sealed class BatchRepository
{
    private readonly AppDatabase _db;
    public BatchRepository(AppDatabase db) => _db = db;

    /// <summary>The product's batch with this number and expiry, made if it is not there yet.</summary>
    public int FindOrCreate(BookWrite write, int productId, string batchNo, DateTime? expiry, double? unitCost)
    {
        var number = batchNo.Trim();
        using (var find = _db.Command(
            "SELECT id FROM stock_batches WHERE product_id = $product AND batch_no = $no " +
            "AND expiry_date IS $expiry LIMIT 1"))
        {
            find.Transaction = write;
            find.Parameters.AddWithValue("$product", productId);
            find.Parameters.AddWithValue("$no", number);
            find.Parameters.AddWithValue("$expiry", expiry.HasValue ? Clock.From(expiry.Value.Date) : DBNull.Value);
            if (find.ExecuteScalar() is long found) return (int)found;
        }

        using var cmd = _db.Command(
            "INSERT INTO stock_batches (sync_id, device_id, updated_at, product_id, batch_no, expiry_date, purchase_rate) " +
            "VALUES ($sync, $device, $now, $product, $no, $expiry, $cost); SELECT last_insert_rowid()");
        cmd.Transaction = write;
        cmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$product", productId);
        cmd.Parameters.AddWithValue("$no", number);
        cmd.Parameters.AddWithValue("$expiry", expiry.HasValue ? Clock.From(expiry.Value.Date) : DBNull.Value);
        cmd.Parameters.AddWithValue("$cost", (object?)unitCost ?? DBNull.Value);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// The batch a sale takes from when none is named: of those still holding stock, the one that
    /// expires first (a batch with no expiry last). Null when the product has no such batch.
    /// </summary>
    public int? SoonestToExpire(int productId)
    {
        using var cmd = _db.Command(
            "SELECT b.id FROM stock_batches b JOIN stock_moves m ON m.batch_id = b.id " +
            "WHERE b.product_id = $product GROUP BY b.id HAVING SUM(m.qty_base) > 0 " +
            "ORDER BY b.expiry_date IS NULL, b.expiry_date, b.id LIMIT 1");
        cmd.Parameters.AddWithValue("$product", productId);
        return cmd.ExecuteScalar() is long id ? (int)id : null;
    }

    /// <summary>
    /// The product's batches that still hold stock, for the counter to pick from: the one that
    /// expires first leads, in the order SoonestToExpire takes them.
    /// </summary>
    public List<BatchStock> InStock(int productId)
    {
        var list = new List<BatchStock>();
        using var cmd = _db.Command(
            "SELECT b.id, b.batch_no, b.expiry_date, SUM(m.qty_base) FROM stock_batches b JOIN stock_moves m ON m.batch_id = b.id " +
            "WHERE b.product_id = $product GROUP BY b.id HAVING SUM(m.qty_base) > 0 " +
            "ORDER BY b.expiry_date IS NULL, b.expiry_date, b.id");
        cmd.Parameters.AddWithValue("$product", productId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new BatchStock(r.GetInt32(0), r.GetString(1),
                r.IsDBNull(2) ? null : Clock.ToLocal(r.GetInt64(2)), r.GetDouble(3)));
        return list;
    }
}
