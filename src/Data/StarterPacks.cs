/*
 * Small ready-made catalogues a new shop can start from: a few categories and products of one
 * trade, seeded through the repositories like any product added by hand.
 */
namespace IxroVio.Data;

/// <summary>One trade's starting catalogue. Pack is both its name and what Setup shows.</summary>
public sealed record StarterPack(string Pack, IReadOnlyList<StarterItem> Items);

/// <summary>One product of a pack, with the category and unit it goes under.</summary>
public sealed record StarterItem(string Category, string Name, string Unit, double SalePrice, double PurchasePrice);

public static class StarterPacks
{
    /// <summary>How much of each product a shop that counts stock starts with.</summary>
    private const double OpeningStock = 10;

    public static readonly List<StarterPack> All = new()
    {
        new StarterPack("Grocery", new List<StarterItem>
        {
            new("Staples", "Rice", "Kilogram", 60, 52),
            new("Staples", "Wheat flour", "Kilogram", 45, 38),
            new("Staples", "Sugar", "Kilogram", 48, 42),
            new("Oil", "Sunflower oil", "Litre", 160, 142),
            new("Snacks", "Biscuits", "Packet", 10, 8),
        }),
        new StarterPack("Stationery", new List<StarterItem>
        {
            new("Writing", "Ball pen", "Piece", 10, 7),
            new("Writing", "Pencil", "Piece", 5, 3),
            new("Paper", "Notebook", "Piece", 40, 30),
            new("Paper", "A4 paper", "Packet", 280, 240),
        }),
        new StarterPack("Medical", new List<StarterItem>
        {
            new("Tablets", "Paracetamol 500", "Box", 30, 22),
            new("First aid", "Bandage roll", "Piece", 25, 18),
            new("First aid", "Antiseptic liquid", "Piece", 90, 72),
        }),
    };

    /// <summary>The packs Setup offers.</summary>
    public static List<StarterPack> Offered => All;

    /// <summary>
    /// Adds the pack's categories, units and products in one write. With withStock, each product
    /// starts with some opening stock; without, it is sold without counting.
    /// </summary>
    public static void Seed(AppDatabase db, StarterPack pack, bool withStock)
    {
        var products = new ProductRepository(db);
        using var write = db.BeginWrite();
        foreach (var item in pack.Items)
        {
            var unit = UnitChoice.Add(db, item.Unit);
            var category = products.CreateCategory(item.Category);
            products.Create(item.Name, unit.Id, item.SalePrice, withStock ? OpeningStock : 0,
                item.PurchasePrice, category, trackStock: withStock);
        }
        write.Commit();
    }
}
