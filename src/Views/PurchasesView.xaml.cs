/*
 * A supplier's bill coming in: the supplier (a new name is added with the purchase), the bill
 * number, and lines of item, quantity, rate, GST and discount, with batch and expiry when batch
 * tracking is on. Lines are added one at a time from the item search, which '/' focuses. Saving
 * asks which godown the goods go into when godowns are on, and writes the purchase for the firm
 * billing on this counter. Below, the period's purchases with what is still due on them.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxroVio.Cloud;
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services;

namespace IxroVio.Views;

public partial class PurchasesView : UserControl, IRefreshable
{
    private readonly ObservableCollection<PurchaseLine> _lines = new();
    private List<ProductWithStock> _items = new();
    private List<Party> _suppliers = new();
    /// <summary>The item the entry strip is filling a line for.</summary>
    private ProductWithStock? _picked;
    /// <summary>The godown the last purchase went into, offered first for the next.</summary>
    private Godown? _godown;
    /// <summary>Set while the period pickers are filled in code, so PeriodChanged waits for both.</summary>
    private bool _filling;

    /// <summary>One item the search found.</summary>
    private sealed record Found(ProductWithStock Item)
    {
        public string Label => $"{Item.Product.ItemNo}  {Item.Product.Name}  ({Item.Unit.Name})";
    }

    public PurchasesView()
    {
        InitializeComponent();
        LineGrid.ItemsSource = _lines;
        _filling = true;
        FromPicker.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        ToPicker.SelectedDate = DateTime.Today;
        _filling = false;
        Refresh();
    }

    /// <summary>
    /// Rereads the suppliers, items, settings and the period's purchases. The purchase being
    /// written is kept.
    /// </summary>
    public void Refresh()
    {
        var typed = SupplierBox.Text;
        _suppliers = new PartyRepository(App.Db).List(PartyKind.Supplier);
        SupplierBox.ItemsSource = _suppliers;
        SupplierBox.Text = typed;
        _items = new ProductRepository(App.Db).ListAll();

        var taxOn = App.Db.GetFlag("tax_on_v1");
        TaxPanel.Visibility = taxOn ? Visibility.Visible : Visibility.Collapsed;
        TaxColumn.Visibility = TaxPanel.Visibility;
        TaxBox.ItemsSource = Gst.ParseRateOptions(App.Db.GetSetting("desktop_tax_rate_options_v1")).Select(Num).ToList();
        var batches = App.Db.GetFlag("batch_tracking_v1");
        BatchPanel.Visibility = batches ? Visibility.Visible : Visibility.Collapsed;
        BatchColumn.Visibility = ExpiryColumn.Visibility = BatchPanel.Visibility;
        ShowTotal();
        ShowPeriod();
    }

    /// <summary>'/' from MainWindow: straight to the item search.</summary>
    public void FocusSearchShortcut()
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    // ------------------------------------------------------------ item search

    /// <summary>Items whose name holds the text, or whose item number or barcode is the text.</summary>
    private void SearchChanged(object sender, TextChangedEventArgs e)
    {
        var text = SearchBox.Text.Trim();
        var found = text.Length == 0 ? new List<Found>() : _items
            .Where(i => i.Product.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                || i.Product.ItemNo.ToString() == text || i.Product.Barcode == text)
            .Take(20).Select(i => new Found(i)).ToList();
        FoundList.ItemsSource = found;
        FoundList.Visibility = found.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Enter takes the first item found; Down goes into the list.</summary>
    private void SearchKeyDown(object sender, KeyEventArgs e)
    {
        if (FoundList.Items.Count == 0) return;
        if (e.Key == Key.Enter) { Pick(((Found)FoundList.Items[0]).Item); e.Handled = true; }
        else if (e.Key == Key.Down) { FoundList.SelectedIndex = 0; FoundList.Focus(); e.Handled = true; }
    }

    private void ItemPicked(object sender, SelectionChangedEventArgs e)
    {
        if (FoundList.SelectedItem is Found found) Pick(found.Item);
    }

    /// <summary>Starts a line for the item at its last purchase price and its own GST rate.</summary>
    private void Pick(ProductWithStock item)
    {
        _picked = item;
        PickedText.Text = item.Product.Name + " (" + item.Unit.Name + ")";
        QtyBox.Text = "1";
        RateBox.Text = Num(item.Product.PurchasePrice);
        TaxBox.Text = Num(item.Product.TaxRatePct);
        DiscountBox.Clear();
        BatchBox.Clear();
        ExpiryPicker.SelectedDate = null;
        QtyBox.Focus();
        QtyBox.SelectAll();
    }

    // ------------------------------------------------------------------- lines

    private void AddLine(object sender, RoutedEventArgs e)
    {
        if (_picked is not { } item) { Say("Find an item first.", ok: false); SearchBox.Focus(); return; }
        var taxOn = TaxPanel.Visibility == Visibility.Visible;
        if (Bad(QtyBox.Text, "The quantity", out var qty) || Bad(RateBox.Text, "The rate", out var rate)
            || Bad(taxOn ? TaxBox.Text.Trim().TrimEnd('%') : "", "The GST rate", out var tax)
            || Bad(DiscountBox.Text, "The discount", out var discount))
            return;
        if (qty is null or <= 0) { Say("Type how many came in.", ok: false); QtyBox.Focus(); return; }

        var batches = BatchPanel.Visibility == Visibility.Visible;
        _lines.Add(new PurchaseLine
        {
            Product = item.Product,
            Unit = item.Unit,
            Qty = qty.Value,
            Rate = rate ?? 0,
            TaxRatePct = taxOn ? tax ?? 0 : 0,
            TaxMode = taxOn ? TaxModeExtensions.FromName(App.Db.GetSetting("tax_mode_v1")) : TaxMode.Exclusive,
            DiscountAmount = discount ?? 0,
            BatchNo = batches ? BatchBox.Text.Trim() : string.Empty,
            ExpiryDate = batches ? ExpiryPicker.SelectedDate : null,
        });
        ClearEntry();
        ShowTotal();
        SearchBox.Focus();
    }

    private void RemoveLine(object sender, RoutedEventArgs e)
    {
        if (LineGrid.SelectedItem is PurchaseLine line) _lines.Remove(line);
        ShowTotal();
    }

    private void ClearEntry()
    {
        _picked = null;
        PickedText.Text = "None picked";
        SearchBox.Clear();
        QtyBox.Clear();
        RateBox.Clear();
        TaxBox.Text = string.Empty;
        DiscountBox.Clear();
        BatchBox.Clear();
        ExpiryPicker.SelectedDate = null;
    }

    private void ShowTotal() =>
        TotalText.Text = $"Total ₹{Math.Round(_lines.Sum(l => l.Total), 2):F2}";

    // -------------------------------------------------------------------- save

    /// <summary>
    /// Saves the purchase. A supplier typed that is not on the list is added in the same write, so
    /// a purchase the server refuses leaves no new supplier behind either.
    /// </summary>
    private void SavePurchase(object sender, RoutedEventArgs e)
    {
        if ((App.Db.GetSetting("mode_v1") ?? "accountWithInventory") == "accountOnly")
        {
            Say("This shop does not count stock, so purchases are not kept. Turn on \"Count stock\" in Settings.", ok: false);
            return;
        }
        if (_lines.Count == 0) { Say("Add an item first.", ok: false); SearchBox.Focus(); return; }
        if (Bad(PaidBox.Text, "The amount paid", out var paid)) return;

        int? godownId = null;
        if (App.Db.GetFlag("desktop_godown_enabled_v1") && new GodownRepository(App.Db).ListActive() is { Count: > 0 } godowns)
        {
            var pick = new PickGodownWindow(godowns, godowns.FirstOrDefault(g => g.Id == _godown?.Id))
                { Owner = Window.GetWindow(this) };
            if (pick.ShowDialog() != true) return;
            _godown = pick.Chosen;
            godownId = _godown?.Id;
        }

        var name = SupplierBox.Text.Trim();
        var supplier = _suppliers.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        var total = Math.Round(_lines.Sum(l => l.Total), 2);
        try
        {
            using var write = App.Db.BeginWrite();
            int? partyId = supplier?.Id
                ?? (name.Length > 0 ? new PartyRepository(App.Db).Create(name, PartyKind.Supplier) : (int?)null);
            new PurchaseRepository(App.Db).Create(_lines.ToList(), partyId, BillNoBox.Text, paid ?? 0,
                ModeBox.SelectedIndex == 1 ? PaymentMode.Bank : PaymentMode.Cash, godownId: godownId,
                storeSyncId: new StoreRepository(App.Db).Current()?.SyncId);
            write.Commit();
        }
        catch (Exception ex) when (ex is NotSavedException or ArgumentException)
        {
            Say(ex.Message, ok: false);
            return;
        }

        _lines.Clear();
        ClearEntry();
        BillNoBox.Clear();
        PaidBox.Clear();
        SupplierBox.Text = string.Empty;
        Refresh();
        var due = total - (paid ?? 0);
        Say(due > 0 ? $"Saved. ₹{due:F2} is still due{(name.Length > 0 ? " to " + name : "")}." : "Saved.", ok: true);
    }

    // ------------------------------------------------------------------ period

    private void PeriodChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_filling) ShowPeriod();
    }

    /// <summary>The purchases from the first day to the last, both whole days, for the firm billing here.</summary>
    private void ShowPeriod()
    {
        var from = FromPicker.SelectedDate ?? DateTime.Today;
        var to = (ToPicker.SelectedDate ?? DateTime.Today).AddDays(1);
        var rows = new PurchaseRepository(App.Db).Between(from.Date, to.Date, new StoreRepository(App.Db).Current());
        PurchaseGrid.ItemsSource = rows;
        PeriodText.Text = rows.Count == 0 ? "No purchases in these days."
            : $"{rows.Count} purchase{(rows.Count == 1 ? "" : "s")} · ₹{rows.Sum(r => r.Total):F2} bought · ₹{rows.Sum(r => r.Due):F2} still due";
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

    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    private void Say(string message, bool ok)
    {
        SaidBox.Background = (Brush)FindResource(ok ? "GoodSoft" : "StampSoft");
        SaidText.Foreground = (Brush)FindResource(ok ? "Good" : "Stamp");
        SaidText.Text = message;
        SaidBox.Visibility = Visibility.Visible;
    }
}
