/*
 * The stock ledger's writes. Stock is never stored on a product: every change is a signed move
 * here, written inside the caller's write session.
 */
using IxroVio.Models;

namespace IxroVio.Data;

public static class StockRepository
{
    /// <summary>
    /// Books one move of stock, in base units: positive in, negative out. refTable and refId tie it
    /// to the bill or purchase it belongs to; purchasePrice is the rate it moved at.
    /// </summary>
    public static void InsertMove(AppDatabase db, BookWrite write, int productId, double qtyBase, StockMoveKind kind,
        string? refTable = null, int? refId = null, double? purchasePrice = null, string? notes = null,
        DateTime? occurredAt = null, int? batchId = null, int? godownId = null, string? syncId = null)
    {
        using var cmd = db.Command(
            "INSERT INTO stock_moves (sync_id, device_id, updated_at, product_id, qty_base, kind, ref_table, ref_id, " +
            "rate, notes, occurred_at, batch_id, godown_id) VALUES ($sync, $device, $now, $product, $qty, $kind, " +
            "$table, $ref, $rate, $notes, $at, $batch, $godown)");
        cmd.Transaction = write;
        cmd.Parameters.AddWithValue("$sync", syncId ?? Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$product", productId);
        cmd.Parameters.AddWithValue("$qty", qtyBase);
        cmd.Parameters.AddWithValue("$kind", kind.Name());
        cmd.Parameters.AddWithValue("$table", (object?)refTable ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ref", (object?)refId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$rate", (object?)purchasePrice ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$notes", notes ?? string.Empty);
        cmd.Parameters.AddWithValue("$at", Clock.From(occurredAt ?? DateTime.Now));
        cmd.Parameters.AddWithValue("$batch", (object?)batchId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$godown", (object?)godownId ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Removes every move booked against one bill or purchase, so its stock comes back.</summary>
    public static void DeleteMovesFor(AppDatabase db, BookWrite write, string refTable, int refId)
    {
        using var cmd = db.Command("DELETE FROM stock_moves WHERE ref_table = $table AND ref_id = $ref");
        cmd.Transaction = write;
        cmd.Parameters.AddWithValue("$table", refTable);
        cmd.Parameters.AddWithValue("$ref", refId);
        cmd.ExecuteNonQuery();
    }
}
