/*
 * The bills of a period, newest first, today unless another period is picked. A login without
 * bill.viewall sees only the bills this computer made. A picked bill can be opened on the counter
 * for correction, through MainWindow.CorrectBill, or cancelled after asking, which gives its goods
 * back to stock; a cancelled bill stays in the list, marked so.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxroVio.Cloud;
using IxroVio.Data;
using IxroVio.Models;

namespace IxroVio.Views;

public partial class BillsView : UserControl, IRefreshable
{
    /// <summary>One line of the list.</summary>
    private sealed record BillRow(int Id, string No, DateTime OccurredAt, string Customer, double Total, double Paid,
        string Status, bool Cancelled);

    public BillsView()
    {
        InitializeComponent();
        FromPicker.SelectedDate = DateTime.Today;
        ToPicker.SelectedDate = DateTime.Today;
    }

    /// <summary>Rereads the period on show; the period picked stays picked.</summary>
    public void Refresh()
    {
        SaidBox.Visibility = Visibility.Collapsed;
        Load();
    }

    private void ShowPeriod(object sender, RoutedEventArgs e) => Refresh();

    private void Load()
    {
        // A cleared box counts as today; the end day is taken whole, up to its midnight.
        var from = (FromPicker.SelectedDate ?? DateTime.Today).Date;
        var to = (ToPicker.SelectedDate ?? DateTime.Today).Date.AddDays(1);
        if (to <= from)
        {
            Say("The period ends before it starts.", ok: false);
            return;
        }

        // Without bill.viewall a login sees only what this computer billed.
        var all = App.Can("bill.viewall");
        var mine = DeviceIdentity.Current.DeviceId;
        WhoseText.Visibility = all ? Visibility.Collapsed : Visibility.Visible;

        var names = new PartyRepository(App.Db).List().ToDictionary(p => p.Id, p => p.Name);
        var rows = new SaleRepository(App.Db).Between(from, to)
            .Where(s => all || s.DeviceId == mine)
            .Select(s => new BillRow(s.Id, s.NumberPending ? "Number pending" : s.InvoiceNo, s.OccurredAt,
                s.PartyId is int id ? names.GetValueOrDefault(id, "") : "Walk-in", s.Total, s.PaidAmount,
                s.Status == DocStatus.Cancelled ? "Cancelled" : s.Due > 0 ? $"Owes {s.Due:0.00}" : "Paid",
                s.Status == DocStatus.Cancelled))
            .ToList();
        BillGrid.ItemsSource = rows;

        // Cancelled bills are listed but not counted in what was billed.
        var billed = rows.Where(r => !r.Cancelled).Sum(r => r.Total);
        // Counter mode keeps the takings off the counter.
        CountText.Text = App.CounterMode ? $"{rows.Count} bills" : $"{rows.Count} bills · {billed:0.00} billed";
    }

    private void CorrectBill(object sender, RoutedEventArgs e)
    {
        if (BillGrid.SelectedItem is not BillRow row)
        {
            Say("Pick a bill first.", ok: false);
            return;
        }
        // The counter takes over the window; when it cannot load the bill, this page is no longer
        // showing, so the reason comes in a box of its own.
        var why = (Window.GetWindow(this) as MainWindow)?.CorrectBill(row.Id);
        if (why != null)
            MessageBox.Show(why, "Correct a bill", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CancelBill(object sender, RoutedEventArgs e)
    {
        if (BillGrid.SelectedItem is not BillRow row)
        {
            Say("Pick a bill first.", ok: false);
            return;
        }
        if (row.Cancelled)
        {
            Say("That bill is already cancelled.", ok: false);
            return;
        }
        if (MessageBox.Show(
                $"Cancel bill {row.No} ({row.Total:0.00})?\n\nIts goods go back into stock. The bill stays in the list, marked cancelled.",
                "Cancel a bill", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        try
        {
            new SaleRepository(App.Db).Cancel(row.Id);
        }
        catch (NotSavedException ex)
        {
            Say(ex.Message, ok: false);
            return;
        }
        Load();
        Say($"Bill {row.No} is cancelled and its goods are back in stock.", ok: true);
    }

    private void Say(string message, bool ok)
    {
        SaidBox.Background = (Brush)FindResource(ok ? "GoodSoft" : "StampSoft");
        SaidText.Foreground = (Brush)FindResource(ok ? "Good" : "Stamp");
        SaidText.Text = message;
        SaidBox.Visibility = Visibility.Visible;
    }
}
