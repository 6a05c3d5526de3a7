/*
 * The optional fields of a product card, and which of them the shop has switched off
 * (hidden_product_fields_v1, a comma-separated list of keys). Hiding a field only stops the
 * Products screen asking for it; values already saved stay.
 */
using IxroVio.Data;

namespace IxroVio.Services;

/// <summary>One optional field of a product card.</summary>
public sealed class ProductField
{
    private ProductField(string key, string label, string blurb)
    {
        Key = key;
        Label = label;
        Blurb = blurb;
    }

    public string Key { get; }
    public string Label { get; }
    public string Blurb { get; }

    public static readonly ProductField Barcode = new("barcode", "Barcode", "Scan the box to find the item on a bill.");
    public static readonly ProductField Sku = new("sku", "SKU", "Your own code for the item.");
    public static readonly ProductField Mrp = new("mrp", "MRP", "The printed maximum retail price.");
    public static readonly ProductField Hsn = new("hsn", "HSN code", "The GST goods code, for tax invoices.");
    public static readonly ProductField PackSize = new("packSize", "Pack size", "What one piece holds: 500 g, 1 litre.");
    public static readonly ProductField Rack = new("rack", "Rack", "Where it sits in the shop.");
    public static readonly ProductField Emoji = new("emoji", "Picture", "A small picture on the quick picks.");
    public static readonly ProductField LowStock = new("lowStock", "Low-stock alert", "Mark the item when stock falls to this.");
    public static readonly ProductField Expiry = new("expiry", "Expiry date", "Best before, for the expiry report.");
    public static readonly ProductField MfgDate = new("mfg", "Manufacturing date", "When it was made.");

    public static readonly IReadOnlyList<ProductField> All =
        new[] { Barcode, Sku, Mrp, Hsn, PackSize, Rack, Emoji, LowStock, Expiry, MfgDate };

    /// <summary>The field with this key, or null.</summary>
    public static ProductField? FromKey(string key) => All.FirstOrDefault(f => f.Key == key);
}

/// <summary>The set of product fields the shop has hidden.</summary>
public sealed class HiddenProductFields
{
    private const string SettingKey = "hidden_product_fields_v1";
    private readonly HashSet<string> _hidden;

    private HiddenProductFields(IEnumerable<string> hidden) => _hidden = new HashSet<string>(hidden, StringComparer.Ordinal);

    public static HiddenProductFields Read(AppDatabase db) =>
        new((db.GetSetting(SettingKey) ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    public bool Shows(ProductField field) => !_hidden.Contains(field.Key);

    /// <summary>The same set with one field shown or hidden.</summary>
    public HiddenProductFields WithField(ProductField field, bool shown) =>
        new(shown ? _hidden.Where(k => k != field.Key) : _hidden.Append(field.Key));

    public void Save(AppDatabase db) =>
        db.SetSetting(SettingKey, string.Join(",", ProductField.All.Where(f => !Shows(f)).Select(f => f.Key)));
}
