/*
 * The shop's customers and suppliers, on the parties table, and what each still owes on its bills.
 */
using IxroVio.Models;
using Microsoft.Data.Sqlite;

namespace IxroVio.Data;

/// <summary>
/// Reads and writes the shop's parties and works out what each still owes on its bills. List and
/// ById share one select list, and Read turns each row into a Party by column position. Create and
/// Update trim the name and refuse a blank one before any write begins. Each then runs its command
/// in its own write session and commits only after the command succeeds. Fill binds the parameters
/// the two write commands share, and Owed sums the unpaid part of confirmed sales for each party.
/// </summary>
public sealed class PartyRepository
{
    /// <summary>
    /// Read picks these columns by position (kind is 3, gstin is 6), so any change here must change
    /// Read too.
    /// </summary>
    private const string Columns = "id, sync_id, name, kind, phone, address, gstin";

    private readonly AppDatabase _db;
    public PartyRepository(AppDatabase db) => _db = db;

    /// <summary>Every live party by name, or only those of one kind.</summary>
    public List<Party> List(PartyKind? kind = null)
    {
        var list = new List<Party>();
        // The kind filter and its parameter are added only when a kind is given; names sort
        // without regard to case.
        using var cmd = _db.Command("SELECT " + Columns + " FROM parties WHERE is_archived = 0"
            + (kind is null ? "" : " AND kind = $kind") + " ORDER BY name COLLATE NOCASE");
        if (kind is { } k) cmd.Parameters.AddWithValue("$kind", k.Name());
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Read(r));
        return list;
    }

    public Party? ById(int id)
    {
        using var cmd = _db.Command("SELECT " + Columns + " FROM parties WHERE id = $id");
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // An unknown id gives null, and unlike List this returns archived parties too.
        return r.Read() ? Read(r) : null;
    }

    /// <summary>Adds a party; a blank name is refused.</summary>
    public int Create(string name, PartyKind kind, string phone = "", string address = "", string? gstin = null)
    {
        var clean = name.Trim();
        // The check comes before BeginWrite, so a blank name throws without opening a session.
        if (clean.Length == 0) throw new ArgumentException("Type a name first.");
        using var w = _db.BeginWrite();
        using var cmd = _db.Command(
            "INSERT INTO parties (sync_id, device_id, updated_at, name, kind, phone, address, gstin) " +
            "VALUES ($sync, $device, $now, $name, $kind, $phone, $address, $gstin); SELECT last_insert_rowid()");
        cmd.Transaction = w;
        cmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        Fill(cmd, clean, kind, phone, address, gstin);
        // If the insert throws, Commit is never reached and disposing w rolls the row back.
        var id = Convert.ToInt32(cmd.ExecuteScalar());
        w.Commit();
        return id;
    }

    /// <summary>Changes a party's details; a blank name is refused.</summary>
    public void Update(int id, string name, PartyKind kind, string phone, string address, string? gstin)
    {
        var clean = name.Trim();
        if (clean.Length == 0) throw new ArgumentException("Type a name first.");
        using var w = _db.BeginWrite();
        using var cmd = _db.Command(
            "UPDATE parties SET name = $name, kind = $kind, phone = $phone, address = $address, gstin = $gstin, " +
            "updated_at = $now WHERE id = $id");
        cmd.Transaction = w;
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$id", id);
        Fill(cmd, clean, kind, phone, address, gstin);
        cmd.ExecuteNonQuery();
        w.Commit();
    }

    /// <summary>
    /// What each party still owes on its standing bills, by party id: the open part of every
    /// confirmed sale. A party owing nothing is not in it.
    /// </summary>
    public Dictionary<int, double> Owed()
    {
        var owed = new Dictionary<int, double>();
        using var cmd = _db.Command(
            "SELECT party_id, SUM(total - paid_amount) FROM sales " +
            "WHERE party_id IS NOT NULL AND status = $status AND paid_amount < total GROUP BY party_id");
        cmd.Parameters.AddWithValue("$status", DocStatus.Confirmed.Name());
        using var r = cmd.ExecuteReader();
        while (r.Read()) owed[r.GetInt32(0)] = Math.Round(r.GetDouble(1), 2);
        return owed;
    }

    private static void Fill(SqliteCommand cmd, string name, PartyKind kind, string phone, string address, string? gstin)
    {
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$kind", kind.Name());
        cmd.Parameters.AddWithValue("$phone", phone.Trim());
        cmd.Parameters.AddWithValue("$address", address.Trim());
        // A blank or whitespace gstin is stored as NULL, and Read turns it back into null.
        cmd.Parameters.AddWithValue("$gstin", string.IsNullOrWhiteSpace(gstin) ? DBNull.Value : gstin.Trim());
    }

    /// <summary>
    /// Kind text that names no PartyKind is read as Customer.
    /// </summary>
    private static Party Read(SqliteDataReader r) =>
        new(r.GetInt32(0), r.GetString(1), r.GetString(2), EnumText.Parse(r.GetString(3), PartyKind.Customer),
            r.GetString(4), r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6));
}
