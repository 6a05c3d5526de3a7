/*
 * The shop's own details - the name, owner and address that print on every bill - on the one
 * shops row.
 */
namespace IxroVio.Data;

public sealed record Shop(int Id, string Name, string OwnerName, string Phone, string Email, string Address, string? Gstin);

public sealed class ShopRepository
{
    private readonly AppDatabase _db;
    public ShopRepository(AppDatabase db) => _db = db;

    /// <summary>The shop, or an empty one before it has been named.</summary>
    public Shop Get()
    {
        using var cmd = _db.Command(
            "SELECT id, name, owner_name, phone, email, address, gstin FROM shops ORDER BY id LIMIT 1");
        using var r = cmd.ExecuteReader();
        return r.Read()
            ? new Shop(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5),
                r.IsDBNull(6) ? null : r.GetString(6))
            : new Shop(0, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, null);
    }

    /// <summary>Writes the details onto the shops row, making it the first time. A blank GSTIN is kept as none.</summary>
    public void Save(Shop shop)
    {
        var id = Get().Id;
        using var cmd = _db.Command(id == 0
            ? "INSERT INTO shops (name, owner_name, phone, email, address, gstin, updated_at) " +
              "VALUES ($name, $owner, $phone, $email, $address, $gstin, $now)"
            : "UPDATE shops SET name = $name, owner_name = $owner, phone = $phone, email = $email, " +
              "address = $address, gstin = $gstin, updated_at = $now WHERE id = $id");
        cmd.Parameters.AddWithValue("$name", shop.Name.Trim());
        cmd.Parameters.AddWithValue("$owner", shop.OwnerName);
        cmd.Parameters.AddWithValue("$phone", shop.Phone);
        cmd.Parameters.AddWithValue("$email", shop.Email);
        cmd.Parameters.AddWithValue("$address", shop.Address);
        cmd.Parameters.AddWithValue("$gstin", string.IsNullOrWhiteSpace(shop.Gstin) ? DBNull.Value : shop.Gstin.Trim());
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }
}
