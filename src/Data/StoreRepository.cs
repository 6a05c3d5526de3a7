/*
 * The shop's firms, held as stores rows that come from the server, and which one this computer
 * bills as.
 */
using IxroVio.Models;

namespace IxroVio.Data;

/// <summary>One firm of the shop: its name, kind, GSTIN and bill prefix.</summary>
public sealed class Store
{
    public int Id { get; init; }
    public string SyncId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public StoreKind Kind { get; init; }
    public string? Gstin { get; init; }
    public string Prefix { get; init; } = string.Empty;
    public bool IsDefault { get; init; }
    public bool IsArchived { get; init; }
    public int SortOrder { get; init; }
}

public sealed class StoreRepository
{
    /// <summary>This computer's choice of the firm it bills as.</summary>
    private const string ChosenKey = "billing_store_v1";

    private readonly AppDatabase _db;
    public StoreRepository(AppDatabase db) => _db = db;

    public List<Store> All()
    {
        var list = new List<Store>();
        using var cmd = _db.Command(
            "SELECT id, sync_id, name, kind, gstin, prefix, is_default, is_archived, sort_order FROM stores " +
            "ORDER BY sort_order, id");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Store
            {
                Id = r.GetInt32(0), SyncId = r.GetString(1), Name = r.GetString(2),
                Kind = EnumText.Parse(r.GetString(3), StoreKind.Gst), Gstin = r.IsDBNull(4) ? null : r.GetString(4),
                Prefix = r.GetString(5), IsDefault = r.GetInt64(6) != 0, IsArchived = r.GetInt64(7) != 0,
                SortOrder = r.GetInt32(8),
            });
        return list;
    }

    /// <summary>The firm this computer bills as: the chosen one, else the default, else the first. Null with none.</summary>
    public Store? Current()
    {
        var live = All().Where(s => !s.IsArchived).ToList();
        var chosen = _db.GetSetting(ChosenKey);
        return live.FirstOrDefault(s => s.SyncId == chosen)
            ?? live.FirstOrDefault(s => s.IsDefault)
            ?? live.FirstOrDefault();
    }

    /// <summary>Bills from this computer go out as this firm from now on.</summary>
    public void Choose(string syncId) => _db.SetSetting(ChosenKey, syncId);
}
