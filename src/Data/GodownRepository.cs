/*
 * Godowns, the places stock is kept, and what each holds of a product. Stock in a godown is the
 * sum of the moves booked against it; moves with no godown are stock not placed in one.
 */
using IxroVio.Models;

namespace IxroVio.Data;

public sealed class GodownRepository
{
    private readonly AppDatabase _db;
    public GodownRepository(AppDatabase db) => _db = db;

    /// <summary>The godowns in use, by name.</summary>
    public List<Godown> ListActive()
    {
        var list = new List<Godown>();
        using var cmd = _db.Command("SELECT id, name FROM godowns WHERE is_archived = 0 ORDER BY name COLLATE NOCASE");
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new Godown(r.GetInt32(0), r.GetString(1)));
        return list;
    }

    public int Create(string name)
    {
        using var w = _db.BeginWrite();
        using var cmd = _db.Command(
            "INSERT INTO godowns (sync_id, device_id, updated_at, name) VALUES ($sync, $device, $now, $name); " +
            "SELECT last_insert_rowid()");
        cmd.Transaction = w;
        cmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$name", name.Trim());
        var id = Convert.ToInt32(cmd.ExecuteScalar());
        w.Commit();
        return id;
    }

    /// <summary>Archives or restores a godown; moves already booked against it keep it.</summary>
    public void Archive(int id, bool archived)
    {
        using var w = _db.BeginWrite();
        using var cmd = _db.Command("UPDATE godowns SET is_archived = $a, updated_at = $now WHERE id = $id");
        cmd.Transaction = w;
        cmd.Parameters.AddWithValue("$a", archived ? 1 : 0);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        w.Commit();
    }

    /// <summary>What one product has standing in each place: each godown holding any, then stock not placed in one.</summary>
    public List<GodownStock> StandingStock(int productId)
    {
        var list = new List<GodownStock>();
        using var cmd = _db.Command(
            "SELECT m.godown_id, COALESCE(g.name, 'Not in a godown'), SUM(m.qty_base) FROM stock_moves m " +
            "LEFT JOIN godowns g ON g.id = m.godown_id WHERE m.product_id = $product " +
            "GROUP BY m.godown_id ORDER BY m.godown_id IS NULL, g.name COLLATE NOCASE");
        cmd.Parameters.AddWithValue("$product", productId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new GodownStock(r.IsDBNull(0) ? null : r.GetInt32(0), r.GetString(1), r.GetDouble(2)));
        return list;
    }

    /// <summary>Moves stock from one place to another: out of the one, into the other, in one write.</summary>
    public void Move(int productId, int? fromGodownId, int? toGodownId, double qty)
    {
        using var w = _db.BeginWrite();
        StockRepository.InsertMove(_db, w, productId, -qty, StockMoveKind.Adjustment,
            notes: "Moved out", godownId: fromGodownId);
        StockRepository.InsertMove(_db, w, productId, qty, StockMoveKind.Adjustment,
            notes: "Moved in", godownId: toGodownId);
        w.Commit();
    }
}
