/*
 * Keeps the product list in SQLite: product rows are read through one shared column list and
 * ReadProduct, then joined with their units and with stock summed from the stock_moves ledger. The
 * class also writes products, units and categories. Each write opens its own write from
 * AppDatabase and commits at the end. Create hands out the item number and books any opening stock
 * inside that same write, so nothing is committed unless every step got through. Stock is never
 * stored on the product row; it is always the sum of signed moves added through
 * StockRepository.InsertMove. Archiving only flips a flag.
 */
using System.Data.Common;
using System.Text;
using Microsoft.Data.Sqlite;
using IxroVio.Models;

namespace IxroVio.Data;

/// <summary>Products, with their units and categories.</summary>
public sealed class ProductRepository
{
    // One column list for every product read; ReadProduct takes the columns
    // in this order.
    private const string ProductColumns =
        "id, sync_id, name, item_no, sku, barcode, icon_emoji, rack, mrp, pack_size, hsn, "
        + "category_id, unit_id, sale_price, purchase_price, tax_rate_pct, track_stock, "
        + "low_stock_alert, expiry_date, mfg_date, is_archived";

    /// <summary>
    /// Shared database handle; every method builds its commands and writes through it.
    /// </summary>
    private readonly AppDatabase _db;

    public ProductRepository(AppDatabase db) => _db = db;

    /// <summary>
    /// Returns products with their unit and current stock, ordered by item number, including
    /// archived products only when asked. Units and stock totals are loaded first in two queries,
    /// so the loop does dictionary lookups instead of one query per row.
    /// </summary>
    public List<ProductWithStock> ListAll(bool includeArchived = false)
    {
        var units = ListUnits().ToDictionary(u => u.Id);
        var stock = StockByProduct();
        var list = new List<ProductWithStock>();
        using var cmd = _db.Command(
            "SELECT " + ProductColumns + " FROM products "
            + (includeArchived ? "" : "WHERE is_archived = 0 ")
            + "ORDER BY item_no");
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var p = ReadProduct(r);
            // A product whose unit_id matches no row in units is left out of the list rather than
            // failing. Archived units are still in the dictionary, so their products still show.
            if (!units.TryGetValue(p.UnitId, out var unit)) continue;
            // A product with no ledger moves has no entry in the stock map and shows 0.
            list.Add(new ProductWithStock(p, unit, stock.GetValueOrDefault(p.Id, 0)));
        }
        return list;
    }

    /// <summary>Stock per product, in base units (SUM of the signed ledger)</summary>
    public Dictionary<int, double> StockByProduct()
    {
        // Only products with at least one move get a key, so callers must treat a missing key as
        // zero stock, as ListAll does.
        var map = new Dictionary<int, double>();
        using var cmd = _db.Command(
            "SELECT product_id, SUM(qty_base) FROM stock_moves GROUP BY product_id");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            map[r.GetInt32(0)] = r.IsDBNull(1) ? 0 : r.GetDouble(1);
        return map;
    }

    /// <summary>
    /// Returns the current stock of one product in base units, summed from the ledger. With no
    /// moves SUM yields NULL, which arrives as DBNull and is returned as 0, so an unknown id also
    /// gives 0.
    /// </summary>
    public double StockOf(int productId)
    {
        using var cmd = _db.Command(
            "SELECT SUM(qty_base) FROM stock_moves WHERE product_id = $id");
        cmd.Parameters.AddWithValue("$id", productId);
        var v = cmd.ExecuteScalar();
        return v is null or DBNull ? 0 : Convert.ToDouble(v);
    }

    // --- units --------------------------------------------------------------

    public List<Unit> ListUnits()
    {
        // Lists every unit, archived ones included, in sort_order, and callers filter as they
        // need. base_unit_id is the only nullable column read here.
        var list = new List<Unit>();
        using var cmd = _db.Command(
            "SELECT id, sync_id, code, name, base_unit_id, factor, is_system, is_archived, sort_order FROM units ORDER BY sort_order");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Unit(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetString(3),
                r.IsDBNull(4) ? (int?)null : r.GetInt32(4), r.GetDouble(5),
                r.GetBoolean(6), r.GetBoolean(7), r.GetInt32(8)));
        return list;
    }

    /// <summary>
    /// A unit of the shop's own - "box", "dozen", "litre" - for things that
    /// do not go by kg or piece.
    /// <para>The code is the given code, or else the name, cut to 12 letters. A unit
    /// of the same name is brought back (and undeleted) rather than made twice.</para>
    /// </summary>
    public int CreateUnit(string name, string? code = null)
    {
        // Runs of spaces collapse to one and the ends drop off, so "  big   box " becomes "big
        // box". The 40-letter check runs on this cleaned name: 40 letters is allowed and 41
        // throws.
        string clean = string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (clean.Length == 0) throw new ArgumentException("A unit needs a name.");
        if (clean.Length > 40) throw new ArgumentException("Keep the name under 40 letters.");

        // The write is opened before the name lookup, so the check and the insert happen in one
        // write.
        using var w = _db.BeginWrite();

        // Back under the same name: undelete it rather than making a second.
        var existing = ListUnits().FirstOrDefault(u =>
            string.Equals(u.Name, clean, StringComparison.OrdinalIgnoreCase));
        // On a match the given code is ignored: the existing unit keeps its code and id, and a
        // live unit is returned unchanged.
        if (existing is not null)
        {
            if (existing.IsArchived)
            {
                using var restore = _db.Command(
                    "UPDATE units SET is_archived = 0, updated_at = $now WHERE id = $id");
                restore.Parameters.AddWithValue("$now", Clock.Now());
                restore.Parameters.AddWithValue("$id", existing.Id);
                restore.ExecuteNonQuery();
            }
            w.Commit();
            return existing.Id;
        }

        // The code is trimmed, cut to 12 characters and trimmed again, so a cut never leaves a
        // trailing space: "family pack box" gives "family pack".
        string stem = (code ?? clean).Trim();
        if (stem.Length > 12) stem = stem[..12].Trim();

        // New units get factor 1 and are not system units. Their sort_order goes one past the
        // largest, or 1 on an empty table, so they list last. last_insert_rowid in the same
        // command text returns the new id.
        using var cmd = _db.Command(
            "INSERT INTO units (sync_id, device_id, updated_at, code, name, factor, is_system, sort_order) "
            + "VALUES ($sync, $device, $now, $code, $name, 1, 0, "
            + "  (SELECT COALESCE(MAX(sort_order), 0) + 1 FROM units)); "
            + "SELECT last_insert_rowid()");
        cmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$code", stem);
        cmd.Parameters.AddWithValue("$name", clean);
        int id = Convert.ToInt32(cmd.ExecuteScalar());
        w.Commit();
        return id;
    }

    /// <summary>
    /// Looks up by item number with no archive filter, so an archived product is still found;
    /// returns null when no row has the number.
    /// </summary>
    public Product? ByItemNo(int itemNo)
    {
        using var cmd = _db.Command("SELECT " + ProductColumns
            + " FROM products WHERE item_no = $no LIMIT 1");
        cmd.Parameters.AddWithValue("$no", itemNo);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadProduct(r) : null;
    }

    /// <summary>
    /// The next item number, and - the point of this method - marks it used on
    /// the spot.
    ///
    /// <para>
    /// The number is the larger of <c>MAX(item_no)+1</c> and the counter kept in
    /// the settings; the counter is then moved one past it, so the next call hands
    /// out a fresh number however old this copy of the products is.
    /// </para>
    /// </summary>
    public int AllocateItemNo()
    {
        // A missing or unreadable setting counts as 1.
        int counter = int.TryParse(_db.GetSetting("next_item_no_v1"), out int k) ? k : 1;
        int max;
        // With no products, COALESCE gives 0 and max becomes 1.
        using (var cmd = _db.Command("SELECT COALESCE(MAX(item_no), 0) FROM products"))
            max = Convert.ToInt32(cmd.ExecuteScalar()) + 1;
        // Whichever is larger wins. Counter 7 with highest item 4: max is 5, the item is 7, and
        // the setting becomes 8. Counter 3 with highest item 9: max is 10, the item is 10, and the
        // setting becomes 11. A number handed out here is not given again even when the table's
        // highest item_no is lower.
        int item = Math.Max(counter, max);
        // One visit, so a caller's commit keeps it the way its INSERT keeps it.
        _db.SetSetting("next_item_no_v1", (item + 1).ToString());
        return item;
    }

    public int Create(string name, int unitId, double salePrice, double openingStock = 0,
        double purchasePrice = 0, int? categoryId = null, string iconEmoji = "",
        bool trackStock = true, string? barcode = null, double? mrp = null, string? hsn = null,
        string packSize = "", string rack = "", string? sku = null, double taxRatePct = 0,
        double? lowStockAlert = null, DateTime? expiryDate = null, DateTime? mfgDate = null)
    {
        // The item number is taken inside this write, so the counter update, the product row and
        // the opening stock move commit together.
        using var w = _db.BeginWrite();
        int itemNo = AllocateItemNo();
        using (var cmd = _db.Command(
            "INSERT INTO products (sync_id, device_id, updated_at, name, item_no, icon_emoji, category_id, "
            + "unit_id, sale_price, purchase_price, track_stock, barcode, mrp, hsn, "
            + "pack_size, rack, sku, tax_rate_pct, low_stock_alert, expiry_date, mfg_date) "
            + "VALUES ($sync, $device, $now, $name, $no, $icon, $cat, $unit, $sale, $buy, $track, "
            + "$barcode, $mrp, $hsn, $pack, $rack, $sku, $tax, $low, $expiry, $mfg)"))
        {
            // The command joins the open write explicitly, as does the id query below.
            cmd.Transaction = w;
            cmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
            cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
            cmd.Parameters.AddWithValue("$now", Clock.Now());
            cmd.Parameters.AddWithValue("$name", name);
            cmd.Parameters.AddWithValue("$no", itemNo);
            cmd.Parameters.AddWithValue("$icon", iconEmoji);
            cmd.Parameters.AddWithValue("$cat", (object?)categoryId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$unit", unitId);
            cmd.Parameters.AddWithValue("$sale", salePrice);
            cmd.Parameters.AddWithValue("$buy", purchasePrice);
            cmd.Parameters.AddWithValue("$track", trackStock ? 1 : 0);
            // Blank barcode, HSN and SKU are stored as NULL rather than empty text, and non-blank
            // ones are trimmed; ByBarcode relies on the trimmed form.
            cmd.Parameters.AddWithValue("$barcode", string.IsNullOrWhiteSpace(barcode) ? DBNull.Value : barcode.Trim());
            cmd.Parameters.AddWithValue("$mrp", (object?)mrp ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$hsn", string.IsNullOrWhiteSpace(hsn) ? DBNull.Value : hsn.Trim());
            cmd.Parameters.AddWithValue("$pack", packSize.Trim());
            cmd.Parameters.AddWithValue("$rack", rack.Trim());
            cmd.Parameters.AddWithValue("$sku", string.IsNullOrWhiteSpace(sku) ? DBNull.Value : sku.Trim());
            cmd.Parameters.AddWithValue("$tax", taxRatePct);
            cmd.Parameters.AddWithValue("$low", (object?)lowStockAlert ?? DBNull.Value);
            // Dates go through Clock.From for storing, and ReadProduct turns them back with
            // Clock.ToLocal.
            cmd.Parameters.AddWithValue("$expiry", expiryDate.HasValue ? Clock.From(expiryDate.Value) : DBNull.Value);
            cmd.Parameters.AddWithValue("$mfg", mfgDate.HasValue ? Clock.From(mfgDate.Value) : DBNull.Value);
            cmd.ExecuteNonQuery();
        }
        int id;
        // last_insert_rowid reads the id of the row just inserted on this connection. It must run
        // right after the INSERT and before the stock move adds a row of its own.
        using (var idCmd = _db.Command("SELECT last_insert_rowid()"))
        {
            idCmd.Transaction = w;
            id = Convert.ToInt32(idCmd.ExecuteScalar());
        }
        // Opening stock is booked as an Opening move only for tracked products and only when
        // nonzero; a negative amount is booked as given. An untracked product's opening amount is
        // not recorded.
        if (trackStock && openingStock != 0)
            StockRepository.InsertMove(_db, w, id, openingStock, StockMoveKind.Opening,
                purchasePrice: purchasePrice, notes: "Opening stock");
        w.Commit();
        return id;
    }

    /// <summary>
    /// The product with this barcode, ignoring archived ones — a barcode is a
    /// label on the box, and a retired product is not on the shelf. Null when
    /// nothing carries it. Returns one; two products never share a barcode by
    /// convention, and nothing here enforces it.
    /// </summary>
    public Product? ByBarcode(string barcode)
    {
        // The input is trimmed to match the trimmed stored value. Blank input returns null at
        // once, so products whose barcode is NULL are never matched.
        string code = barcode.Trim();
        if (code.Length == 0) return null;
        // LIMIT 1 takes one row if two live products share the code; with no ORDER BY, which one
        // comes back is not fixed.
        using var cmd = _db.Command("SELECT " + ProductColumns
            + " FROM products WHERE barcode = $code AND is_archived = 0 LIMIT 1");
        cmd.Parameters.AddWithValue("$code", code);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadProduct(r) : null;
    }

    /// <summary>
    /// Change a product's details - every field a product card shows, including its
    /// units, picture and category. Item number and stock are not touched;
    /// stock moves only through the Stock Ledger.
    /// </summary>
    public void Update(int id, string name, int unitId, double salePrice, double purchasePrice,
        int? categoryId, string iconEmoji, bool trackStock, string? barcode, double? mrp,
        string? hsn, string packSize, string rack, string? sku, double taxRatePct,
        double? lowStockAlert, DateTime? expiryDate, DateTime? mfgDate)
    {
        // Every field is overwritten, so callers must pass the full current card, and any nullable
        // field given null becomes NULL. An id with no row updates nothing and raises no error.
        using var w = _db.BeginWrite();
        using var cmd = _db.Command(
            "UPDATE products SET name = $name, unit_id = $unit, sale_price = $sale, "
            + "purchase_price = $buy, category_id = $cat, icon_emoji = $icon, "
            + "track_stock = $track, barcode = $barcode, mrp = $mrp, "
            + "hsn = $hsn, pack_size = $pack, rack = $rack, sku = $sku, "
            + "tax_rate_pct = $tax, low_stock_alert = $low, expiry_date = $expiry, "
            + "mfg_date = $mfg, updated_at = $now WHERE id = $id");
        // Name and icon are trimmed here; the optional text fields follow the same blank-to-NULL
        // rule as Create.
        cmd.Parameters.AddWithValue("$name", name.Trim());
        cmd.Parameters.AddWithValue("$unit", unitId);
        cmd.Parameters.AddWithValue("$sale", salePrice);
        cmd.Parameters.AddWithValue("$buy", purchasePrice);
        cmd.Parameters.AddWithValue("$cat", (object?)categoryId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$icon", iconEmoji.Trim());
        cmd.Parameters.AddWithValue("$track", trackStock ? 1 : 0);
        cmd.Parameters.AddWithValue("$barcode", string.IsNullOrWhiteSpace(barcode) ? DBNull.Value : barcode.Trim());
        cmd.Parameters.AddWithValue("$mrp", (object?)mrp ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$hsn", string.IsNullOrWhiteSpace(hsn) ? DBNull.Value : hsn.Trim());
        cmd.Parameters.AddWithValue("$pack", packSize.Trim());
        cmd.Parameters.AddWithValue("$rack", rack.Trim());
        cmd.Parameters.AddWithValue("$sku", string.IsNullOrWhiteSpace(sku) ? DBNull.Value : sku.Trim());
        cmd.Parameters.AddWithValue("$tax", taxRatePct);
        cmd.Parameters.AddWithValue("$low", (object?)lowStockAlert ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$expiry", expiryDate.HasValue ? Clock.From(expiryDate.Value) : DBNull.Value);
        cmd.Parameters.AddWithValue("$mfg", mfgDate.HasValue ? Clock.From(mfgDate.Value) : DBNull.Value);
        // updated_at is stamped on every change, as in every write of this class.
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        w.Commit();
    }

    /// <summary>Change (or clear) a product's best-before date - the batch expiry alert.</summary>
    public void SetExpiry(int id, DateTime? expiryDate)
    {
        // A null date clears the column to NULL; nothing else on the row changes except
        // updated_at.
        using var w = _db.BeginWrite();
        using var cmd = _db.Command(
            "UPDATE products SET expiry_date = $expiry, updated_at = $now WHERE id = $id");
        cmd.Parameters.AddWithValue("$expiry",
            expiryDate.HasValue ? Clock.From(expiryDate.Value) : DBNull.Value);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        w.Commit();
    }

    /// <summary>Archive or restore a product with its history</summary>
    public void SetArchived(int id, bool archived)
    {
        // Only the flag changes; stock moves and the item number are left alone, so restoring
        // brings the product back as it was. Archived products drop out of ListAll by default and
        // out of ByBarcode, but ByItemNo still finds them.
        using var w = _db.BeginWrite();
        using var cmd = _db.Command(
            "UPDATE products SET is_archived = $on, updated_at = $now WHERE id = $id");
        cmd.Parameters.AddWithValue("$on", archived ? 1 : 0);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        w.Commit();
    }

    /// <summary>
    /// The shop's own group for stock - add one straight away when setting a
    /// product up. Emoji optional, as ever.
    /// </summary>
    public int CreateCategory(string name, string iconEmoji = "")
    {
        using var w = _db.BeginWrite();
        // The name is only trimmed, not space-collapsed as unit names are; a blank name throws.
        string cleanName = name.Trim();
        if (cleanName.Length == 0) throw new ArgumentException("A category needs a name.");

        // A group of the same name that was deleted comes back rather than
        // being duplicated.
        using (var look = _db.Command(
            "SELECT id, is_archived FROM categories WHERE kind = $kind AND name = $name COLLATE NOCASE"))
        {
            // The match is among product categories only and ignores case, so "Snacks" finds
            // "snacks".
            look.Parameters.AddWithValue("$kind", EnumText.Name(CategoryKind.Product));
            look.Parameters.AddWithValue("$name", cleanName);
            using var r = look.ExecuteReader();
            if (r.Read())
            {
                int existing = r.GetInt32(0);
                bool archived = r.GetInt64(1) != 0;
                // The reader is closed before the restore runs its own UPDATE on the same
                // database.
                r.Close();
                // An archived match is restored through ArchiveCategory, and a live match is
                // returned as is. The given icon is not applied to an existing category.
                if (archived) ArchiveCategory(existing, archived: false);
                w.Commit();
                return existing;
            }
        }

        // sort_order is the count of product categories before this one, so the first gets 0 and
        // one added after three others gets 3.
        using var cmd = _db.Command(
            "INSERT INTO categories (sync_id, device_id, updated_at, name, kind, icon_emoji, is_archived, sort_order) "
            + "VALUES ($sync, $device, $now, $name, $kind, $icon, 0, "
            + "  (SELECT COUNT(*) FROM categories WHERE kind = $kind)); "
            + "SELECT last_insert_rowid()");
        cmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$name", cleanName);
        cmd.Parameters.AddWithValue("$kind", EnumText.Name(CategoryKind.Product));
        cmd.Parameters.AddWithValue("$icon", iconEmoji);
        int id = Convert.ToInt32(cmd.ExecuteScalar());
        w.Commit();
        return id;
    }

    /// <summary>Rename one of the shop's own stock groups; a blank name changes nothing.</summary>
    public void RenameCategory(int id, string name)
    {
        using var w = _db.BeginWrite();
        string clean = name.Trim();
        // A blank name returns before any update, leaving the category unchanged.
        if (clean.Length == 0) return;
        using var cmd = _db.Command(
            "UPDATE categories SET name = $name, updated_at = $now WHERE id = $id");
        cmd.Parameters.AddWithValue("$name", clean);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        w.Commit();
    }

    /// <summary>
    /// Hides (true) or restores (false) a category by flag only; products keep their category_id
    /// either way.
    /// </summary>
    public void ArchiveCategory(int id, bool archived = true)
    {
        using var w = _db.BeginWrite();
        using var cmd = _db.Command(
            "UPDATE categories SET is_archived = $a, updated_at = $now WHERE id = $id");
        cmd.Parameters.AddWithValue("$a", archived ? 1 : 0);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        w.Commit();
    }

    public List<Category> ListCategories()
    {
        var list = new List<Category>();
        // Returns only live product categories, in sort_order; categories with the same sort_order
        // are ordered by name, ignoring case.
        using var cmd = _db.Command(
            "SELECT id, sync_id, name, kind, icon_emoji, is_archived, sort_order FROM categories "
            + "WHERE kind = $kind AND is_archived = 0 ORDER BY sort_order, name COLLATE NOCASE");
        cmd.Parameters.AddWithValue("$kind", EnumText.Name(CategoryKind.Product));
        using var r = cmd.ExecuteReader();
        // is_archived is read as a 64-bit integer with nonzero meaning true, and every category is
        // built with MoneyDirection.MoneyOut.
        while (r.Read())
            list.Add(new Category(r.GetInt32(0), r.GetString(1), r.GetString(2),
                EnumText.Parse(r.GetString(3), CategoryKind.Product), r.GetString(4), r.GetInt64(5) != 0, r.GetInt32(6),
                MoneyDirection.MoneyOut));
        return list;
    }

    /// <summary>Set (or clear, when blank) a product's barcode.</summary>
    public void SetBarcode(int productId, string? barcode)
    {
        // Follows the same blank-to-NULL and trim rule as Create and Update, so clearing a barcode
        // also stops ByBarcode from finding the product.
        using var w = _db.BeginWrite();
        using var cmd = _db.Command(
            "UPDATE products SET barcode = $code, updated_at = $now WHERE id = $id");
        cmd.Parameters.AddWithValue("$code", string.IsNullOrWhiteSpace(barcode) ? DBNull.Value : barcode.Trim());
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$id", productId);
        cmd.ExecuteNonQuery();
        w.Commit();
    }

    /// <summary>Book a stock adjustment (signed, in base units) into the Stock Ledger.</summary>
    public void AdjustStock(int productId, double delta, string reason, int? godownId = null)
    {
        // A zero delta writes nothing, not even an empty ledger row.
        if (delta == 0) return;
        using var w = _db.BeginWrite();
        // A positive delta adds stock and a negative one removes it. The reason and the optional
        // godown go to the move along with the Adjustment kind.
        StockRepository.InsertMove(_db, w, productId, delta, StockMoveKind.Adjustment,
            null, null, null, reason, null, null, godownId);
        w.Commit();
    }

    /// <summary>
    /// Ordinals follow ProductColumns exactly, so any column added or moved there must be matched
    /// here. Columns checked with IsDBNull are the nullable ones; the rest are read directly and
    /// must hold a value.
    /// </summary>
    private static Product ReadProduct(SqliteDataReader r) =>
        new Product(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetInt32(3),
            r.IsDBNull(4) ? null : r.GetString(4),
            r.IsDBNull(5) ? null : r.GetString(5),
            r.GetString(6), r.GetString(7),
            r.IsDBNull(8) ? (double?)null : r.GetDouble(8),
            r.GetString(9),
            r.IsDBNull(10) ? null : r.GetString(10),
            r.IsDBNull(11) ? (int?)null : r.GetInt32(11),
            r.GetInt32(12), r.GetDouble(13), r.GetDouble(14), r.GetDouble(15), r.GetBoolean(16),
            r.IsDBNull(17) ? (double?)null : r.GetDouble(17),
            r.IsDBNull(18) ? (DateTime?)null : Clock.ToLocal(r.GetInt64(18)),
            r.IsDBNull(19) ? (DateTime?)null : Clock.ToLocal(r.GetInt64(19)),
            r.GetBoolean(20));
}
