/*
 * The product list with stock, unit and price, archived ones on demand and low stock marked
 * against its alert. A card on the right adds or changes a product with the fields Settings
 * leaves shown; the strip under the list archives or restores the picked product, sets its
 * barcode or expiry, adjusts its stock with a reason and, when godowns are on, moves its stock
 * between godowns. Every write goes through ProductRepository or GodownRepository, and what the
 * server refuses is said in the one Say box.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxroVio.Cloud;
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services;

namespace IxroVio.Views;

public partial class ProductsView : UserControl, IRefreshable
{
    private readonly ProductRepository _products = new(App.Db);
    private readonly GodownRepository _godowns = new(App.Db);
    /// <summary>The product the card is changing; null while it adds a new one.</summary>
    private Product? _editing;

    /// <summary>One row of the list.</summary>
    private sealed record ProductRow(ProductWithStock Item)
    {
        public int ItemNo => Item.Product.ItemNo;
        public string Name => Item.Product.Name;
        public string Stock => Item.Product.TrackStock ? Num(Item.Stock) : "";
        public string Unit => Item.Unit.Name;
        public string Price => Item.Product.SalePrice.ToString("0.00");
        /// <summary>Stock at or under the product's alert; untracked products are never low.</summary>
        public bool IsLow => Item.Product is { TrackStock: true, LowStockAlert: { } alert } && Item.Stock <= alert;
        public string Mark => Item.Product.IsArchived ? "Archived" : IsLow ? "Low stock" : "";
    }

    /// <summary>A category choice; the first one, with no id, files the product under none.</summary>
    private sealed record Pick(int? Id, string Name);

    public ProductsView()
    {
        InitializeComponent();
        Refresh();
    }

    /// <summary>Rereads the list and the settings it follows. A card being filled in is left alone.</summary>
    public void Refresh()
    {
        var fields = HiddenProductFields.Read(App.Db);
        foreach (var (field, panel) in FieldPanels())
            panel.Visibility = fields.Shows(field) ? Visibility.Visible : Visibility.Collapsed;
        BarcodeRow.Visibility = BarcodeField.Visibility;
        ExpiryRow.Visibility = ExpiryField.Visibility;

        StockColumn.Visibility = CountsStock() ? Visibility.Visible : Visibility.Collapsed;
        AdjustRow.Visibility = StockColumn.Visibility;
        MoveButton.Visibility = CountsStock() && App.Db.GetFlag("desktop_godown_enabled_v1")
            ? Visibility.Visible : Visibility.Collapsed;
        TaxPanel.Visibility = App.Db.GetFlag("tax_on_v1") ? Visibility.Visible : Visibility.Collapsed;
        // Counter mode hides what things cost.
        CostPanel.Visibility = App.CounterMode ? Visibility.Collapsed : Visibility.Visible;

        var picked = (ProductGrid.SelectedItem as ProductRow)?.Item.Product.Id;
        var rows = _products.ListAll(ShowArchivedBox.IsChecked == true).Select(p => new ProductRow(p)).ToList();
        ProductGrid.ItemsSource = rows;
        ProductGrid.SelectedItem = rows.FirstOrDefault(r => r.Item.Product.Id == picked);
        NoProductsText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowPicked();
    }

    private (ProductField, FrameworkElement)[] FieldPanels() => new (ProductField, FrameworkElement)[]
    {
        (ProductField.Barcode, BarcodeField), (ProductField.Sku, SkuField), (ProductField.Mrp, MrpField),
        (ProductField.Hsn, HsnField), (ProductField.PackSize, PackSizeField), (ProductField.Rack, RackField),
        (ProductField.Emoji, EmojiField), (ProductField.LowStock, LowStockField),
        (ProductField.Expiry, ExpiryField), (ProductField.MfgDate, MfgField),
    };

    /// <summary>An account-only shop does not count stock.</summary>
    private static bool CountsStock() => (App.Db.GetSetting("mode_v1") ?? "accountWithInventory") != "accountOnly";

    private static bool Shows(UIElement part) => part.Visibility == Visibility.Visible;

    private ProductRow? Picked() => ProductGrid.SelectedItem as ProductRow;

    private void ShowArchivedToggled(object sender, RoutedEventArgs e) => Refresh();

    private void ProductPicked(object sender, SelectionChangedEventArgs e) => ShowPicked();

    /// <summary>Sets the strip under the list to the picked product.</summary>
    private void ShowPicked()
    {
        var product = Picked()?.Item.Product;
        SelectedPanel.IsEnabled = product != null;
        ArchiveButton.Content = product?.IsArchived == true ? "Restore" : "Archive";
        BarcodeSetBox.Text = product?.Barcode ?? string.Empty;
        ExpirySetPicker.SelectedDate = product?.ExpiryDate;
        // Stock of a product that is not counted cannot be adjusted or moved.
        AdjustRow.IsEnabled = MoveButton.IsEnabled = product?.TrackStock == true;
    }

    // ------------------------------------------------------------------ the card

    private void AddProduct(object sender, RoutedEventArgs e) => OpenForm(null);

    private void ChangeProduct(object sender, RoutedEventArgs e)
    {
        if (Picked() is { } row) OpenForm(row.Item.Product);
    }

    /// <summary>Fills the card from a product, or for a new one with the shop's starting unit and rate.</summary>
    private void OpenForm(Product? product)
    {
        _editing = product;
        FormHeading.Text = product is null ? "New product" : "Change " + product.Name;
        NameBox.Text = product?.Name ?? string.Empty;

        var categories = new List<Pick> { new(null, "No category") };
        categories.AddRange(_products.ListCategories().Select(c => new Pick(c.Id, c.Name)));
        CategoryBox.ItemsSource = categories;
        // An archived category is not offered; Save then keeps the one the product has.
        CategoryBox.SelectedItem = categories.FirstOrDefault(c => c.Id == product?.CategoryId);

        var units = UnitChoice.Offered(App.Db, product?.UnitId);
        UnitBox.ItemsSource = units;
        var unitId = product?.UnitId ?? UnitChoice.Default(App.Db)?.Id;
        UnitBox.SelectedItem = units.FirstOrDefault(u => u.Id == unitId);

        SalePriceBox.Text = product is null ? string.Empty : Num(product.SalePrice);
        PurchasePriceBox.Text = product is null ? string.Empty : Num(product.PurchasePrice);
        TaxRateBox.ItemsSource = Gst.ParseRateOptions(App.Db.GetSetting("desktop_tax_rate_options_v1")).Select(Num).ToList();
        TaxRateBox.Text = Num(product?.TaxRatePct
            ?? (double.TryParse(App.Db.GetSetting("tax_default_rate_pct_v1"), out var rate) ? rate : 0));
        TrackStockBox.IsChecked = product?.TrackStock ?? true;
        // Stock only opens with a new product; after that it moves through the ledger.
        OpeningPanel.Visibility = product is null && CountsStock() ? Visibility.Visible : Visibility.Collapsed;
        OpeningBox.Text = string.Empty;

        BarcodeBox.Text = product?.Barcode ?? string.Empty;
        SkuBox.Text = product?.Sku ?? string.Empty;
        MrpBox.Text = product?.Mrp is { } mrp ? Num(mrp) : string.Empty;
        HsnBox.Text = product?.Hsn ?? string.Empty;
        PackSizeBox.Text = product?.PackSize ?? string.Empty;
        RackBox.Text = product?.Rack ?? string.Empty;
        EmojiBox.Text = product?.IconEmoji ?? string.Empty;
        LowStockBox.Text = product?.LowStockAlert is { } low ? Num(low) : string.Empty;
        ExpiryPicker.SelectedDate = product?.ExpiryDate;
        MfgPicker.SelectedDate = product?.MfgDate;

        FormPanel.Visibility = Visibility.Visible;
        NameBox.Focus();
    }

    private void CloseForm(object sender, RoutedEventArgs e)
    {
        FormPanel.Visibility = Visibility.Collapsed;
        _editing = null;
    }

    /// <summary>
    /// Adds or changes the product on the card. A field Settings hides keeps what the product
    /// already holds, as do the cost in counter mode and the rate with GST off.
    /// </summary>
    private void SaveProduct(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (name.Length == 0) { Say("Type a name first.", ok: false); NameBox.Focus(); return; }
        if (UnitBox.SelectedItem is not Unit unit) { Say("Pick a unit first.", ok: false); return; }

        var fields = HiddenProductFields.Read(App.Db);
        var p = _editing;
        if (Bad(SalePriceBox.Text, "The selling price", out var sale)
            || Bad(Shows(CostPanel) ? PurchasePriceBox.Text : "", "The purchase price", out var cost)
            || Bad(Shows(TaxPanel) ? TaxRateBox.Text.Trim().TrimEnd('%') : "", "The GST rate", out var tax)
            || Bad(Shows(OpeningPanel) ? OpeningBox.Text : "", "The opening stock", out var opening)
            || Bad(fields.Shows(ProductField.Mrp) ? MrpBox.Text : "", "The MRP", out var mrp)
            || Bad(fields.Shows(ProductField.LowStock) ? LowStockBox.Text : "", "The low-stock alert", out var low))
            return;

        string? Shown(ProductField field, TextBox box, string? kept) => fields.Shows(field) ? box.Text : kept;
        int? categoryId = CategoryBox.SelectedItem is Pick pick ? pick.Id : p?.CategoryId;
        double salePrice = sale ?? 0;
        double purchasePrice = Shows(CostPanel) ? cost ?? 0 : p?.PurchasePrice ?? 0;
        double taxRate = Shows(TaxPanel) ? tax ?? 0 : p?.TaxRatePct ?? 0;
        bool track = TrackStockBox.IsChecked == true;
        string? barcode = Shown(ProductField.Barcode, BarcodeBox, p?.Barcode);
        string? sku = Shown(ProductField.Sku, SkuBox, p?.Sku);
        string? hsn = Shown(ProductField.Hsn, HsnBox, p?.Hsn);
        string pack = Shown(ProductField.PackSize, PackSizeBox, p?.PackSize) ?? string.Empty;
        string rack = Shown(ProductField.Rack, RackBox, p?.Rack) ?? string.Empty;
        string emoji = (Shown(ProductField.Emoji, EmojiBox, p?.IconEmoji) ?? string.Empty).Trim();
        double? mrpValue = fields.Shows(ProductField.Mrp) ? mrp : p?.Mrp;
        double? lowValue = fields.Shows(ProductField.LowStock) ? low : p?.LowStockAlert;
        DateTime? expiry = fields.Shows(ProductField.Expiry) ? ExpiryPicker.SelectedDate : p?.ExpiryDate;
        DateTime? mfg = fields.Shows(ProductField.MfgDate) ? MfgPicker.SelectedDate : p?.MfgDate;

        try
        {
            if (p is null)
                _products.Create(name, unit.Id, salePrice, opening ?? 0, purchasePrice, categoryId, emoji,
                    track, barcode, mrpValue, hsn, pack, rack, sku, taxRate, lowValue, expiry, mfg);
            else
                _products.Update(p.Id, name, unit.Id, salePrice, purchasePrice, categoryId, emoji,
                    track, barcode, mrpValue, hsn, pack, rack, sku, taxRate, lowValue, expiry, mfg);
        }
        catch (Exception ex) when (ex is NotSavedException or ArgumentException)
        {
            Say(ex.Message, ok: false);
            return;
        }

        FormPanel.Visibility = Visibility.Collapsed;
        _editing = null;
        Refresh();
        Say(p is null ? $"Added {name}." : $"Saved {name}.", ok: true);
    }

    // ------------------------------------------------------ the picked product

    private void ToggleArchived(object sender, RoutedEventArgs e)
    {
        if (Picked()?.Item.Product is not { } product) return;
        var archive = !product.IsArchived;
        if (!Write(() => _products.SetArchived(product.Id, archive))) return;
        Refresh();
        Say(archive ? $"Archived {product.Name}. Tick \"Show archived\" to bring it back." : $"Restored {product.Name}.", ok: true);
    }

    private void SetBarcode(object sender, RoutedEventArgs e)
    {
        if (Picked()?.Item.Product is not { } product) return;
        var code = BarcodeSetBox.Text.Trim();
        if (!Write(() => _products.SetBarcode(product.Id, code))) return;
        Refresh();
        Say(code.Length == 0 ? $"Cleared the barcode of {product.Name}." : $"{product.Name} now scans as {code}.", ok: true);
    }

    private void SetExpiry(object sender, RoutedEventArgs e)
    {
        if (Picked()?.Item.Product is not { } product) return;
        var date = ExpirySetPicker.SelectedDate;
        if (!Write(() => _products.SetExpiry(product.Id, date))) return;
        Refresh();
        Say(date is null ? $"Cleared the expiry of {product.Name}." : $"{product.Name} expires on {date:d}.", ok: true);
    }

    /// <summary>
    /// Books the typed change to stock, plus to add or minus to take off, with its reason. With
    /// godowns on, the change is booked in the godown picked.
    /// </summary>
    private void AdjustStock(object sender, RoutedEventArgs e)
    {
        if (Picked()?.Item.Product is not { } product) return;
        if (Bad(AdjustQtyBox.Text, "The change", out var delta)) return;
        if (delta is null or 0)
        {
            Say("Type how much to add, or a minus and how much to take off.", ok: false);
            AdjustQtyBox.Focus();
            return;
        }
        var reason = AdjustReasonBox.Text.Trim();
        if (reason.Length == 0) { Say("Say why the stock changed.", ok: false); AdjustReasonBox.Focus(); return; }

        int? godownId = null;
        var godowns = App.Db.GetFlag("desktop_godown_enabled_v1") ? _godowns.ListActive() : new List<Godown>();
        if (godowns.Count > 0)
        {
            var pick = new PickGodownWindow(godowns, null, "Which godown is this stock counted in?")
                { Owner = Window.GetWindow(this) };
            if (pick.ShowDialog() != true) return;
            godownId = pick.Chosen?.Id;
        }

        if (!Write(() => _products.AdjustStock(product.Id, delta.Value, reason, godownId))) return;
        AdjustQtyBox.Clear();
        AdjustReasonBox.Clear();
        Refresh();
        Say($"{product.Name} now has {Num(_products.StockOf(product.Id))} in stock.", ok: true);
    }

    private void MoveStock(object sender, RoutedEventArgs e)
    {
        if (Picked()?.Item.Product is not { } product) return;
        var move = new MoveStockWindow(product, _godowns.StandingStock(product.Id), _godowns.ListActive())
            { Owner = Window.GetWindow(this) };
        if (move.ShowDialog() != true) return;
        if (!Write(() => _godowns.Move(product.Id, move.FromGodownId, move.ToGodownId, move.Qty))) return;
        Refresh();
        Say($"Moved {Num(move.Qty)} of {product.Name} to {move.ToName}.", ok: true);
    }

    /// <summary>Runs one write; what the server refuses is said, and false returned.</summary>
    private bool Write(Action write)
    {
        try
        {
            write();
            return true;
        }
        catch (Exception ex) when (ex is NotSavedException or ArgumentException)
        {
            Say(ex.Message, ok: false);
            return false;
        }
    }

    /// <summary>
    /// Reads a typed number; blank reads as null. True, with the reason said, when the text is not
    /// a number.
    /// </summary>
    private bool Bad(string text, string what, out double? value)
    {
        value = null;
        if (text.Trim().Length == 0) return false;
        if (double.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
        {
            value = v;
            return false;
        }
        Say(what + " is not a number.", ok: false);
        return true;
    }

    /// <summary>12.5 as "12.5" and 3 as "3".</summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    private void Say(string message, bool ok)
    {
        SaidBox.Background = (Brush)FindResource(ok ? "GoodSoft" : "StampSoft");
        SaidText.Foreground = (Brush)FindResource(ok ? "Good" : "Stamp");
        SaidText.Text = message;
        SaidBox.Visibility = Visibility.Visible;
    }
}
