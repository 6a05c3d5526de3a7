/*
 * The catalogue as the screens see it: products, their units and categories, a product with its
 * stock, and the godowns stock stands in.
 */
namespace IxroVio.Models;

/// <summary>One product row. Stock is not here: it is the sum of the ledger.</summary>
public sealed record Product(int Id, string SyncId, string Name, int ItemNo, string? Sku, string? Barcode,
    string IconEmoji, string Rack, double? Mrp, string PackSize, string? Hsn, int? CategoryId, int UnitId,
    double SalePrice, double PurchasePrice, double TaxRatePct, bool TrackStock, double? LowStockAlert,
    DateTime? ExpiryDate, DateTime? MfgDate, bool IsArchived);

/// <summary>A measure goods are counted in.</summary>
public sealed record Unit(int Id, string SyncId, string Code, string Name, int? BaseUnitId, double Factor,
    bool IsSystem, bool IsArchived, int SortOrder);

/// <summary>One of the shop's groups of stock.</summary>
public sealed record Category(int Id, string SyncId, string Name, CategoryKind Kind, string IconEmoji,
    bool IsArchived, int SortOrder, MoneyDirection Direction);

/// <summary>A product with its unit and what the ledger says is on hand, in base units.</summary>
public sealed record ProductWithStock(Product Product, Unit Unit, double Stock);

/// <summary>A place stock is kept.</summary>
public sealed record Godown(int Id, string Name);

/// <summary>What one product has standing in one godown; a null godown is stock not placed in any.</summary>
public sealed record GodownStock(int? GodownId, string GodownName, double Qty)
{
    public bool IsUnplaced => GodownId is null;
}

/// <summary>One of the shop's firms, as the Firms window lists it.</summary>
public sealed record FirmRow(string Name, StoreKind Kind, string Prefix, string Gstin);
