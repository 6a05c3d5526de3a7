/*
 * The return desk: goods a customer brings back from a sale, or goods sent back to a supplier from
 * a purchase, each side open to the logins allowed it. Pick the bill, type how much of each line
 * comes back (never more than is left to return), whether it goes back on the shelf or is written
 * off with a reason, and settle it off what is owed or in cash or by bank. ReturnRepository writes
 * it all in one go; what the server refuses is said in the one Say box.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using IxroVio.Cloud;
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services;

namespace IxroVio.Views;

public partial class ReturnsView : UserControl, IRefreshable
{
    private readonly ReturnRepository _returns = new(App.Db);
    private List<ReturnRow> _rows = new();
    /// <summary>Set while Refresh ticks a direction, so DirectionChanged does not load the bills twice.</summary>
    private bool _filling;

    /// <summary>One line of the picked bill, with what is being returned of it.</summary>
    private sealed class ReturnRow
    {
        public ReturnRow(ReturnableLine line) => Line = line;
        public ReturnableLine Line { get; }
        public string Name => Line.Name;
        public double Qty => Line.Qty;
        public double Left => Line.Qty - Line.Returned;
        public double Rate => Line.Rate;
        public double ReturnQty { get; set; }
        public bool Restock { get; set; } = true;
        public string Reason { get; set; } = string.Empty;
    }

    public ReturnsView()
    {
        InitializeComponent();
        Refresh();
    }

    private ReturnDirection Direction =>
        ToSupplierBox.IsChecked == true ? ReturnDirection.ToSupplier : ReturnDirection.FromCustomer;

    /// <summary>
    /// Offers each side only to the logins allowed it, then reloads the bills; the one picked
    /// stays picked, with its lines read afresh.
    /// </summary>
    public void Refresh()
    {
        FromCustomerBox.IsEnabled = App.Can("salereturn.manage");
        ToSupplierBox.IsEnabled = App.Can("purchasereturn.manage");
        _filling = true;
        if (!FromCustomerBox.IsEnabled) ToSupplierBox.IsChecked = true;
        else if (!ToSupplierBox.IsEnabled || ToSupplierBox.IsChecked != true) FromCustomerBox.IsChecked = true;
        _filling = false;
        LoadDocs();
    }

    private void DirectionChanged(object sender, RoutedEventArgs e)
    {
        if (_filling || DocGrid == null) return;
        // A sale and a purchase can share an id: the pick does not carry across.
        DocGrid.SelectedItem = null;
        LoadDocs();
    }

    private void LoadDocs()
    {
        DocHeading.Text = Direction == ReturnDirection.FromCustomer ? "Pick the sale" : "Pick the purchase";
        var picked = (DocGrid.SelectedItem as ReturnableDoc)?.Id;
        var docs = _returns.Returnable(Direction);
        DocGrid.ItemsSource = docs;
        DocGrid.SelectedItem = docs.FirstOrDefault(d => d.Id == picked);
        ShowLines();
    }

    private void DocPicked(object sender, SelectionChangedEventArgs e) => ShowLines();

    /// <summary>The picked bill's lines; settled off what is owed while anything is owed on it.</summary>
    private void ShowLines()
    {
        var doc = DocGrid.SelectedItem as ReturnableDoc;
        _rows = doc?.Lines.Select(l => new ReturnRow(l)).ToList() ?? new List<ReturnRow>();
        LineGrid.ItemsSource = _rows;
        if (doc != null)
        {
            if (doc.Open > 0) OffBalanceBox.IsChecked = true;
            else CashBox.IsChecked = true;
        }
        ShowTotal();
    }

    /// <summary>The total follows each edit once the grid has taken it.</summary>
    private void LineEdited(object sender, DataGridCellEditEndingEventArgs e) =>
        Dispatcher.InvokeAsync(ShowTotal, DispatcherPriority.Background);

    private void ShowTotal()
    {
        var total = _rows.Where(r => r.ReturnQty > 0).Sum(r => LineTotal(r.Line, r.ReturnQty));
        TotalText.Text = $"Comes to ₹{total:F2}";
    }

    /// <summary>
    /// The money the returned quantity is worth, tax included: the rate plus the line's tax per
    /// piece. 2 of a line of 4 at 100 with 72 tax is 2 × (100 + 18) = 236. Where prices are typed
    /// with the tax inside them, the rate already carries it.
    /// </summary>
    private static double LineTotal(ReturnableLine line, double qty) =>
        Math.Round(qty * (line.Rate + (line.Qty == 0 || TaxModeExtensions.FromName(App.Db.GetSetting("tax_mode_v1")) == TaxMode.Inclusive
            ? 0 : line.TaxAmount / line.Qty)), 2);

    private void SaveReturn(object sender, RoutedEventArgs e)
    {
        LineGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (DocGrid.SelectedItem is not ReturnableDoc doc) { Say("Pick the bill first.", ok: false); return; }

        var lines = new List<ReturnLine>();
        foreach (var row in _rows.Where(r => r.ReturnQty != 0))
        {
            if (row.ReturnQty < 0) { Say($"Type how much of {row.Name} comes back.", ok: false); return; }
            if (row.ReturnQty > row.Left + 1e-9)
            {
                Say($"Only {Num(row.Left)} of {row.Name} is left to return.", ok: false);
                return;
            }
            if (!row.Restock && row.Reason.Trim().Length == 0)
            {
                Say($"Say why {row.Name} is written off.", ok: false);
                return;
            }
            lines.Add(new ReturnLine
            {
                ProductId = row.Line.ProductId,
                Qty = row.ReturnQty,
                Rate = row.Line.Rate,
                Reason = row.Reason.Trim(),
                BatchId = row.Line.BatchId,
                GodownId = row.Line.GodownId,
                Restock = row.Restock,
                Total = LineTotal(row.Line, row.ReturnQty),
            });
        }
        if (lines.Count == 0) { Say("Type how much comes back on at least one line.", ok: false); return; }

        var settlement = CashBox.IsChecked == true ? ReturnSettlement.Cash
            : BankBox.IsChecked == true ? ReturnSettlement.Bank
            : ReturnSettlement.OffBalance;
        // Only what is still owed can come off it; more would be booked nowhere.
        if (settlement == ReturnSettlement.OffBalance && lines.Sum(l => l.Total) > doc.Open + 0.005)
        {
            Say($"Only ₹{Math.Max(doc.Open, 0):F2} is still owed on {doc.No}. Settle this return in cash or by bank.", ok: false);
            return;
        }
        try
        {
            _returns.Save(Direction, doc, doc.PartyId, lines, settlement);
        }
        catch (Exception ex) when (ex is NotSavedException or ArgumentException)
        {
            Say(ex.Message, ok: false);
            return;
        }

        var total = lines.Sum(l => l.Total);
        LoadDocs();
        Say(settlement == ReturnSettlement.OffBalance
                ? $"Saved. ₹{total:F2} comes off what is owed on {doc.No}."
                : $"Saved. ₹{total:F2} {(Direction == ReturnDirection.FromCustomer ? "paid back" : "taken back")} "
                  + (settlement == ReturnSettlement.Cash ? "in cash." : "by bank."),
            ok: true);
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
