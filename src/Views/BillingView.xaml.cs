/*
 * The counter: the page the program opens on. An item is found by name, item number or barcode
 * (or a quick pick) and added as a line that BillLine starts under the shop's settings; the line
 * picked in the list can have its quantity, rate, discount, GST and batch changed. A customer, a
 * discount on the whole bill, how it was paid and how much, and the totals BillTotals gives sit
 * under it. Saving sends the bill through SaleRepository once per bill, under one sync id kept
 * while it is on the screen, and prints it when the shop asks for that. A bill opened from Bills
 * for correction is loaded here and saved back onto the same bill through Edit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxroVio.Cloud;
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services;
using IxroVio.Services.Activation;
using IxroVio.Services.Printing;

namespace IxroVio.Views;

public partial class BillingView : UserControl, IRefreshable
{
    /// <summary>The bill being written; it outlives every Refresh.</summary>
    private readonly List<DraftLine> _lines = new();
    /// <summary>Who this bill is: a save tried again with it is the same bill, not a second one.</summary>
    private string _saleSyncId = Guid.NewGuid().ToString();
    /// <summary>The bill being corrected, or null for a new bill.</summary>
    private Sale? _editing;
    private List<ProductWithStock> _products = new();
    private PricingMode _pricing;
    private bool _saving;

    public BillingView()
    {
        InitializeComponent();
        LinesGrid.ItemsSource = _lines;
    }

    /// <summary>Rereads the settings, items, customers and firms; the bill on the screen stays.</summary>
    public void Refresh()
    {
        _pricing = PricingModes.Read(App.Db.GetSetting("pricing_mode_v1"));
        _products = new ProductRepository(App.Db).ListAll();

        var chosen = CustomerBox.SelectedItem as Party;
        var customers = new PartyRepository(App.Db).List(PartyKind.Customer);
        CustomerBox.ItemsSource = customers;
        CustomerBox.SelectedItem = customers.FirstOrDefault(p => p.Id == chosen?.Id);

        QuickPicksCard.Visibility = Shown(App.Db.GetFlag("desktop_quick_picks_enabled_v1", true));
        QuickAddItemCard.Visibility = Shown(App.Db.GetFlag("desktop_quick_add_item_enabled_v1", true));
        QuickAddCustomerCard.Visibility = Shown(App.Db.GetFlag("desktop_quick_add_customer_enabled_v1", true));
        SaveOptionsButton.Visibility = Shown(App.Db.GetFlag("desktop_save_options_menu_enabled_v1", true));

        // A fixed price is the item's own; the other two modes let the rate be typed.
        RateBox.IsEnabled = _pricing != PricingMode.Fixed;
        var taxOn = App.Db.GetFlag("tax_on_v1");
        LineTaxCard.Visibility = Shown(taxOn);
        TaxColumn.Visibility = Shown(taxOn);
        LineTaxBox.ItemsSource = Gst.ParseRateOptions(App.Db.GetSetting("desktop_tax_rate_options_v1")).ToList();
        BatchCard.Visibility = Shown(App.Db.GetFlag("batch_tracking_v1"));

        // The shop's first items are its everyday ones: those become the quick picks.
        QuickPicks.Children.Clear();
        foreach (var item in _products.Take(12))
        {
            var pick = new Button { Content = item.Product.Name, Tag = item, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 4, 4) };
            pick.Click += (_, _) => AddItem((ProductWithStock)pick.Tag);
            QuickPicks.Children.Add(pick);
        }

        ShowStore();
        ShowFound();
        ShowToday();
        ShowBill();
    }

    // ─── The shortcuts MainWindow sends ────────────────────

    public void SaveFromShortcut() => _ = SaveAsync(App.Db.GetFlag("desktop_print_after_saving_v1", true));

    public void SaveOnlyShortcut() => _ = SaveAsync(false);

    public void FocusCustomerShortcut() => CustomerBox.Focus();

    public void FocusDiscountShortcut()
    {
        BillDiscountBox.Focus();
        BillDiscountBox.SelectAll();
    }

    public void FocusSearchShortcut()
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    /// <summary>Shows the bill as it will print, with the number it is waiting for.</summary>
    public void PreviewShortcut()
    {
        if (LinesGrid.SelectedItem is DraftLine && !ApplyLine()) return;
        if (_lines.Count == 0) { Say("Add an item first.", ok: false); return; }
        if (!ReadDiscount(out var discount) || !ReadPaid(discount, out var paid)) return;
        var number = _editing?.InvoiceNo ?? NextNumber();
        var sheet = Sheet(number, _editing?.OccurredAt ?? DateTime.Now, discount, paid);
        var width = PaperWidth();
        new Window
        {
            Title = "Bill preview",
            Icon = WindowIcon.Image,
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = width / 25.4 * 96 + 80,
            Height = 720,
            Content = new FlowDocumentScrollViewer { Document = ThermalPrinter.Page(BillText.Of(sheet, width), sheet.QrLink, width) },
        }.ShowDialog();
    }

    /// <summary>Moves on to the shop's next firm, when it has more than one.</summary>
    public void SwitchStoreShortcut()
    {
        var stores = new StoreRepository(App.Db);
        var live = stores.All().Where(s => !s.IsArchived).ToList();
        if (live.Count < 2) return;
        // A corrected bill stays with the firm it was written as.
        if (_editing != null) { Say("A bill being corrected stays with its firm.", ok: false); return; }
        var at = live.FindIndex(s => s.SyncId == stores.Current()?.SyncId);
        var next = live[(at + 1) % live.Count];
        stores.Choose(next.SyncId);
        // A kachha firm charges no GST, so the lines are taxed again as the new firm.
        foreach (var line in _lines) BillLine.Tax(App.Db, line, next);
        ShowStore();
        ShowBill();
        Say("Billing as " + next.Name + ".", ok: true);
    }

    /// <summary>
    /// Puts a saved bill on the screen to be corrected. Returns why it cannot be, for Bills to
    /// show; null when it is loaded.
    /// </summary>
    public string? LoadForEdit(int saleId)
    {
        var sales = new SaleRepository(App.Db);
        var sale = sales.ById(saleId);
        if (sale == null) return "That bill is no longer here.";
        if (sale.Status == DocStatus.Cancelled) return "A cancelled bill cannot be corrected.";
        if (sales.LaterCollectionCount(saleId) > 0)
            return "Money has been collected against this bill since it was written, so it cannot be corrected. Cancel it and make a new one instead.";
        var lines = sales.DraftLinesOf(saleId, new ProductRepository(App.Db));
        if (lines.Any(l => l == null))
            return "An item on this bill is no longer in the shop, so the bill cannot be corrected here.";

        StartAgain();
        _editing = sale;
        // Each line keeps the tax mode the bill was written under, whatever the shop uses today.
        foreach (var line in lines) _lines.Add(line!);
        CustomerBox.SelectedItem = (CustomerBox.ItemsSource as List<Party>)?.FirstOrDefault(p => p.Id == sale.PartyId);
        // The bill's discount is what the header holds beyond its lines' own.
        var billDiscount = Math.Round(sale.DiscountAmount - lines.Sum(l => l!.DiscountAmount), 2);
        BillDiscountBox.Text = billDiscount != 0 ? billDiscount.ToString("0.##") : "";
        PaymentBox.SelectedIndex = sale.PaymentMode == PaymentMode.Bank ? 1 : 0;
        PaidBox.Text = sale.PaidAmount.ToString("0.##");
        ShowStore();
        ShowBill();
        Say("Correcting bill " + sale.InvoiceNo + ". Saving puts the changes on the same bill.", ok: true);
        return null;
    }

    // ─── Finding and adding items ──────────────────────────

    private void SearchChanged(object sender, TextChangedEventArgs e) => ShowFound();

    /// <summary>Live items whose name holds the text, or whose item number or barcode is it.</summary>
    private void ShowFound()
    {
        var text = SearchBox.Text.Trim();
        FoundList.ItemsSource = text.Length == 0
            ? _products.Take(30).ToList()
            : _products.Where(p => p.Product.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || p.Product.ItemNo.ToString() == text || p.Product.Barcode == text)
                .Take(30).ToList();
        if (FoundList.Items.Count > 0) FoundList.SelectedIndex = 0;
    }

    private void SearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down && FoundList.Items.Count > 0)
        {
            FoundList.Focus();
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var text = SearchBox.Text.Trim();
        if (text.Length == 0) return;
        // A scanned barcode or a typed item number names one item exactly; only then the list.
        var exact = new ProductRepository(App.Db).ByBarcode(text)
            ?? (int.TryParse(text, out var itemNo) ? new ProductRepository(App.Db).ByItemNo(itemNo) : null);
        var item = _products.FirstOrDefault(p => p.Product.Id == exact?.Id) ?? FoundList.SelectedItem as ProductWithStock;
        if (item == null) { Say("Nothing in the shop goes by \"" + text + "\".", ok: false); return; }
        AddItem(item, scanned: true);
    }

    private void FoundKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || FoundList.SelectedItem is not ProductWithStock item) return;
        e.Handled = true;
        AddItem(item);
    }

    private void FoundPicked(object sender, MouseButtonEventArgs e)
    {
        if (FoundList.SelectedItem is ProductWithStock item) AddItem(item);
    }

    /// <summary>
    /// Adds one of the item. The same item again adds to its line, unless every line's rate is
    /// typed, when each is a line of its own.
    /// </summary>
    private void AddItem(ProductWithStock item, bool scanned = false)
    {
        var line = _pricing == PricingMode.Typed ? null : _lines.FirstOrDefault(l => l.Product.Id == item.Product.Id);
        if (line != null) line.Qty += 1;
        else
        {
            line = BillLine.For(App.Db, item, Firm());
            _lines.Add(line);
        }
        SearchBox.Text = "";
        ShowBill();
        LinesGrid.SelectedItem = line;
        // The same line picked again raises no change, so its boxes are filled here.
        ShowLine();
        // A typed rate is asked for at once; after a scan the next scan, or it would land in the
        // quantity; otherwise the quantity.
        var box = _pricing == PricingMode.Typed ? RateBox : scanned ? SearchBox : QtyBox;
        box.Focus();
        box.SelectAll();
    }

    private void QuickAddItem(object sender, RoutedEventArgs e)
    {
        var name = NewItemName.Text.Trim();
        if (name.Length == 0) { Say("Type a name first.", ok: false); return; }
        if (!double.TryParse(NewItemPrice.Text.Trim(), out var price) || price < 0)
        {
            Say("Type the item's price, like 40.", ok: false);
            return;
        }
        var unit = UnitChoice.Default(App.Db);
        if (unit == null) { Say("Add a unit in Settings first.", ok: false); return; }
        int id;
        try
        {
            // A new item starts on the rate Settings gives new items.
            var rate = App.Db.GetFlag("tax_on_v1") && double.TryParse(App.Db.GetSetting("tax_default_rate_pct_v1"), out var r) ? r : 0;
            id = new ProductRepository(App.Db).Create(name, unit.Id, price, taxRatePct: rate);
        }
        catch (NotSavedException ex) { Say(ex.Message, ok: false); return; }
        _products = new ProductRepository(App.Db).ListAll();
        NewItemName.Text = "";
        NewItemPrice.Text = "";
        AddItem(_products.First(p => p.Product.Id == id));
        Say(name + " is now in the shop, and on this bill.", ok: true);
    }

    private void QuickAddCustomer(object sender, RoutedEventArgs e)
    {
        int id;
        try { id = new PartyRepository(App.Db).Create(NewCustomerName.Text, PartyKind.Customer, NewCustomerPhone.Text); }
        catch (ArgumentException ex) { Say(ex.Message, ok: false); return; }
        catch (NotSavedException ex) { Say(ex.Message, ok: false); return; }
        var customers = new PartyRepository(App.Db).List(PartyKind.Customer);
        CustomerBox.ItemsSource = customers;
        CustomerBox.SelectedItem = customers.FirstOrDefault(p => p.Id == id);
        Say(NewCustomerName.Text.Trim() + " is added, and this bill is theirs.", ok: true);
        NewCustomerName.Text = "";
        NewCustomerPhone.Text = "";
    }

    // ─── The line picked ───────────────────────────────────

    private void LinePicked(object sender, SelectionChangedEventArgs e) => ShowLine();

    /// <summary>Fills the boxes from the picked line, so they always say what the line holds.</summary>
    private void ShowLine()
    {
        LinePanel.IsEnabled = LinesGrid.SelectedItem is DraftLine;
        if (LinesGrid.SelectedItem is not DraftLine line) return;
        QtyBox.Text = line.Qty.ToString("0.###");
        RateBox.Text = line.Rate == 0 ? "" : line.Rate.ToString("0.##");
        LineDiscountBox.Text = line.DiscountAmount == 0 ? "" : line.DiscountAmount.ToString("0.##");
        LineTaxBox.Text = line.TaxRatePct.ToString("0.##");
        var batches = BatchCard.Visibility == Visibility.Visible && line.Product.TrackStock
            ? new BatchRepository(App.Db).InStock(line.Product.Id) : new List<BatchStock>();
        BatchBox.ItemsSource = batches;
        BatchBox.SelectedItem = batches.FirstOrDefault(b => b.BatchId == line.BatchId);
    }

    private void LineKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        if (!ApplyLine()) return;
        // A typed rate not given yet is asked for before going back to the search.
        var box = sender == QtyBox && _pricing == PricingMode.Typed && RateBox.Text.Trim().Length == 0 ? RateBox : SearchBox;
        box.Focus();
        box.SelectAll();
    }

    private void ApplyLineClicked(object sender, RoutedEventArgs e) => ApplyLine();

    /// <summary>Takes what the boxes say onto the picked line; false, and says why, when one does not read.</summary>
    private bool ApplyLine()
    {
        if (LinesGrid.SelectedItem is not DraftLine line) return false;
        if (!double.TryParse(QtyBox.Text.Trim(), out var qty) || qty <= 0)
        {
            Say("Type a quantity above nought.", ok: false);
            return false;
        }
        var rate = line.Rate;
        if (_pricing != PricingMode.Fixed && RateBox.Text.Trim().Length > 0
            && (!double.TryParse(RateBox.Text.Trim(), out rate) || rate < 0))
        {
            Say("That rate does not look right. Type a figure, like 40.", ok: false);
            return false;
        }
        var discount = 0.0;
        if (LineDiscountBox.Text.Trim().Length > 0
            && (!double.TryParse(LineDiscountBox.Text.Trim(), out discount) || discount < 0))
        {
            Say("That discount does not look right. Type a figure, like 5.", ok: false);
            return false;
        }
        var tax = line.TaxRatePct;
        if (LineTaxCard.Visibility == Visibility.Visible
            && (!double.TryParse(LineTaxBox.Text.Trim().TrimEnd('%'), out tax) || tax is < 0 or > 100))
        {
            Say("That rate does not look right. Type a figure between 0 and 100, like 18.", ok: false);
            return false;
        }
        line.Qty = qty;
        line.Rate = rate;
        line.DiscountAmount = discount;
        line.TaxRatePct = tax;
        if (BatchBox.SelectedItem is BatchStock batch) line.BatchId = batch.BatchId;
        ShowBill();
        SaidBox.Visibility = Visibility.Collapsed;
        return true;
    }

    private void RemoveLine(object sender, RoutedEventArgs e)
    {
        if (LinesGrid.SelectedItem is not DraftLine line) return;
        _lines.Remove(line);
        ShowBill();
    }

    // ─── Totals and saving ─────────────────────────────────

    private void FiguresChanged(object sender, TextChangedEventArgs e)
    {
        if (IsLoaded) ShowTotals();
    }

    private void ShowBill()
    {
        var picked = LinesGrid.SelectedItem;
        LinesGrid.Items.Refresh();
        if (picked != null && _lines.Contains(picked)) LinesGrid.SelectedItem = picked;
        ShowLine();
        NumberText.Text = _editing != null
            ? "Correcting bill " + _editing.InvoiceNo
            : "Next bill: " + NextNumber();
        ShowTotals();
    }

    /// <summary>The number a new bill waits for: its firm's prefix, else the shop's next number.</summary>
    private static string NextNumber() => new StoreRepository(App.Db).Current() is { Prefix.Length: > 0 } firm
        ? firm.Prefix + "…" : new SaleRepository(App.Db).NextNumberLabel();

    /// <summary>The firm the bill goes out as: a corrected bill's own, else the one this computer bills as.</summary>
    private Store? Firm()
    {
        var stores = new StoreRepository(App.Db);
        return _editing?.StoreSyncId is { } firm ? stores.All().FirstOrDefault(s => s.SyncId == firm) : stores.Current();
    }

    /// <summary>Today's takings, which counter mode keeps off the counter.</summary>
    private void ShowToday()
    {
        var (billed, paid, due, bills) = new SaleRepository(App.Db).Today();
        TodayText.Visibility = Shown(!App.CounterMode);
        TodayText.Text = $"Today: {bills} bill{(bills == 1 ? "" : "s")} · ₹{billed:F2} billed · ₹{paid:F2} paid · ₹{due:F2} due";
    }

    private void ShowTotals()
    {
        double.TryParse(BillDiscountBox.Text.Trim(), out var discount);
        var t = BillTotals.Of(_lines, discount);
        TotalsText.Text = $"Subtotal {t.Subtotal:0.00}   ·   Discount {t.LineDiscount + t.BillDiscount:0.00}   ·   " +
            $"GST {t.Tax:0.00}   ·   Round off {t.RoundOff:0.00}";
        var due = double.TryParse(PaidBox.Text.Trim(), out var paid) ? Math.Round(t.Total - paid, 2) : 0;
        TotalText.Text = $"Total {t.Total:0.00}" + (due > 0 ? $"   ·   Due {due:0.00}" : due < 0 ? $"   ·   Give back {-due:0.00}" : "");
    }

    private void ShowStore()
    {
        var stores = new StoreRepository(App.Db);
        var many = stores.All().Count(s => !s.IsArchived) > 1;
        // Which firm a corrected bill is on does not change, so only a new bill shows the choice.
        StoreText.Text = many && _editing == null ? "Billing as " + stores.Current()?.Name : "";
        SwitchStoreButton.Visibility = Shown(many && _editing == null);
    }

    private void SaveClicked(object sender, RoutedEventArgs e) => SaveFromShortcut();
    private void SaveAndPrintClicked(object sender, RoutedEventArgs e) => _ = SaveAsync(true);
    private void SaveOnlyClicked(object sender, RoutedEventArgs e) => SaveOnlyShortcut();
    private void PreviewClicked(object sender, RoutedEventArgs e) => PreviewShortcut();
    private void SwitchStore(object sender, RoutedEventArgs e) => SwitchStoreShortcut();

    private void ShowSaveOptions(object sender, RoutedEventArgs e)
    {
        SaveOptionsButton.ContextMenu.PlacementTarget = SaveOptionsButton;
        SaveOptionsButton.ContextMenu.IsOpen = true;
    }

    private void StartAgainClicked(object sender, RoutedEventArgs e)
    {
        StartAgain();
        ShowStore();
        ShowToday();
        ShowBill();
        SaidBox.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Saves the bill, new or corrected, and prints it when asked. Anything the server refuses
    /// leaves the bill on the screen, under the same sync id, to be saved again.
    /// </summary>
    private async Task SaveAsync(bool print)
    {
        if (_saving) return;
        // What is typed in the line's boxes counts, even without Enter.
        if (LinesGrid.SelectedItem is DraftLine && !ApplyLine()) return;
        if (_lines.Count == 0) { Say("Add an item first.", ok: false); return; }
        if (_lines.FirstOrDefault(l => l.Rate == 0 && _pricing == PricingMode.Typed) is { } unpriced)
        {
            Say("Type the rate for " + unpriced.Product.Name + " first.", ok: false);
            return;
        }
        if (!ReadDiscount(out var discount) || !ReadPaid(discount, out var paid)) return;
        // The plan stops new bills only; a bill already made can still be put right.
        if (_editing == null && !App.CanBill)
        {
            Say(new ActivationService(App.Db).Current().Warning ?? "Bills can't be made until the plan is renewed.", ok: false);
            return;
        }

        var sales = new SaleRepository(App.Db);
        // Cash handed over beyond the bill is change given back, not money kept.
        var kept = Math.Min(paid, BillTotals.Of(_lines, discount).Total);
        var mode = PaymentBox.SelectedIndex == 1 ? PaymentMode.Bank : PaymentMode.Cash;
        var party = (CustomerBox.SelectedItem as Party)?.Id;
        int saleId;
        _saving = true;
        try
        {
            if (_editing != null)
            {
                sales.Edit(_editing.Id, _lines, mode, party, discount, kept, _editing.Note);
                saleId = _editing.Id;
            }
            else
            {
                saleId = await sales.CreateAsync(_lines, mode, party, discount, kept,
                    storeSyncId: new StoreRepository(App.Db).Current()?.SyncId, saleSyncId: _saleSyncId);
            }
        }
        catch (NotSavedException ex) { Say(ex.Message, ok: false); return; }
        catch (InvalidOperationException ex) { Say(ex.Message, ok: false); return; }
        finally { _saving = false; }

        var saved = sales.ById(saleId)!;
        var said = (_editing != null ? "Bill " + saved.InvoiceNo + " is corrected." : "Saved as bill " + saved.InvoiceNo + ".");
        string? notPrinted = null;
        if (print)
        {
            var width = PaperWidth();
            var sheet = Sheet(saved.InvoiceNo, saved.OccurredAt, discount, paid);
            notPrinted = ThermalPrinter.Print(App.Db.GetSetting("desktop_printer_name_v1") ?? "",
                BillText.Of(sheet, width), sheet.QrLink, width);
        }
        StartAgain();
        ShowStore();
        ShowToday();
        ShowBill();
        Say(notPrinted == null ? said : said + " It did not print: " + notPrinted, ok: notPrinted == null);
        FocusSearchShortcut();
    }

    /// <summary>Clears the screen for a new bill, with a sync id of its own.</summary>
    private void StartAgain()
    {
        _lines.Clear();
        _editing = null;
        _saleSyncId = Guid.NewGuid().ToString();
        CustomerBox.SelectedItem = null;
        CustomerBox.Text = "";
        BillDiscountBox.Text = "";
        PaidBox.Text = "";
        PaymentBox.SelectedIndex = 0;
        SearchBox.Text = "";
    }

    private bool ReadDiscount(out double discount)
    {
        discount = 0;
        if (BillDiscountBox.Text.Trim().Length == 0) return true;
        var bill = Math.Round(_lines.Sum(l => l.Total), 2);
        if (double.TryParse(BillDiscountBox.Text.Trim(), out discount) && discount >= 0 && discount <= bill) return true;
        Say(discount > bill ? $"That discount is more than the bill's {bill:0.00}. Type a smaller figure."
            : "That discount does not look right. Type a figure, like 20.", ok: false);
        return false;
    }

    /// <summary>What was paid: the box's figure, or the whole bill when it is blank.</summary>
    private bool ReadPaid(double discount, out double paid)
    {
        paid = BillTotals.Of(_lines, discount).Total;
        if (PaidBox.Text.Trim().Length == 0) return true;
        if (double.TryParse(PaidBox.Text.Trim(), out paid) && paid >= 0) return true;
        Say("That amount paid does not look right. Type a figure, like 500.", ok: false);
        return false;
    }

    /// <summary>The bill on the screen as it prints.</summary>
    private BillSheet Sheet(string number, DateTime at, double discount, double paid)
    {
        // A bill carries its firm's own GSTIN; a kachha firm charges no GST, so without one it carries none,
        // and a GST firm without one carries the shop's.
        var shop = new ShopRepository(App.Db).Get();
        if (Firm() is { } firm && (firm.Kind == StoreKind.NonGst || !string.IsNullOrWhiteSpace(firm.Gstin)))
            shop = shop with { Gstin = firm.Gstin };
        return new(shop, number, at, (CustomerBox.SelectedItem as Party)?.Name,
            _lines.ToList(), BillTotals.Of(_lines, discount), paid,
            PaymentBox.SelectedIndex == 1 ? PaymentMode.Bank : PaymentMode.Cash,
            App.Db.GetSetting("bill_footer_line_v1") ?? "", App.Db.GetSetting("upi_id_v1") ?? "");
    }

    private static int PaperWidth() =>
        int.TryParse(App.Db.GetSetting("printer_width_v1"), out var width) && width >= 80 ? 80 : 58;

    private static Visibility Shown(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    private void Say(string message, bool ok)
    {
        SaidText.Text = message;
        SaidText.Foreground = ok ? (Brush)FindResource("Good")! : (Brush)FindResource("Stamp")!;
        SaidBox.Background = ok ? (Brush)FindResource("GoodSoft")! : (Brush)FindResource("StampSoft")!;
        SaidBox.Visibility = Visibility.Visible;
    }
}
